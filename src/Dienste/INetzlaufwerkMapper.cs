/*
 * Declares one asynchronous operation with no parameters and no result value.
 */
using System.Threading.Tasks;

namespace ZalneTor.Dienste
{
    public interface INetzlaufwerkMapper
    {
        Task AusführenAsync();
    }
}
