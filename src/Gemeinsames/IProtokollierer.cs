/*
 * A logging sink with one method; TelemetrieUploader passes its Log method on to helpers as a
 * string callback.
 */
namespace ZalneTor.Gemeinsames
{
    public interface IProtokollierer
    {
        void Log(string nachricht);
    }
}
