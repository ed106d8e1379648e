/*
 * Contract for TelemetrieUploader, whose parameterless async run uploads the pending CSV files.
 */
using System.Threading.Tasks;

namespace ZalneTor.Dienste
{
    public interface ITelemetrieUploader
    {
        Task AusführenAsync();
    }
}
