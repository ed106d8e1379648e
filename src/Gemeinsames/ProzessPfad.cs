using System.Reflection;

namespace ZalneTor.Gemeinsames;

/// <summary>
/// Environment.ProcessPath for .NET Framework: the path of the started ZalneTor.exe. Under Mono
/// the process itself is the mono binary, so its path would break relaunch, install and
/// self-update.
/// </summary>
internal static class ProzessPfad
{
    extension(Environment)
    {
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
