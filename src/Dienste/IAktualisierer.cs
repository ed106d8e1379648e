/*
 * Declares one asynchronous operation that takes a flag and a log file path and returns an int.
 */
using System.Threading.Tasks;

namespace ZalneTor.Dienste
{
    public interface IAktualisierer
    {
        Task<int> AusführenAsync(bool leise, string logDateiPfad);
    }
}
