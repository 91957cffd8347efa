using System.Reflection;

namespace IxsaVex;

/// <summary>
/// Environment.ProcessPath as the entry assembly's file, so it names IxsaVex.exe under Mono too,
/// where the process itself is the runtime.
/// </summary>
internal static class EnvironmentExtensions
{
    extension(Environment)
    {
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
