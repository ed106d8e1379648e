using System.Reflection;
using System.Runtime.InteropServices;

namespace ZalneTor;

/// <summary>
/// Version and runtime details for the start lines of the log.
/// </summary>
internal static class BuildInfo
{
    public static string InformationalVersion =>
        typeof(BuildInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    public static string Runtime => RuntimeInformation.FrameworkDescription;

    public static string Architektur => RuntimeInformation.ProcessArchitecture.ToString();

    public static string Os => RuntimeInformation.OSDescription;
}
