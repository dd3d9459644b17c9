/*
 * Builds the start settings for TorreRa.exe under a given root: an absolute executable path, an
 * absolute working directory, no shell, and an environment variable that holds the executable's
 * full path.
 */
using System.Diagnostics;

namespace ZenleDor;

internal static class ClientLaunch
{
    internal const string AuthorizationVariable = "TORRERA_LAUNCHER_CLIENT";

    internal static ProcessStartInfo CreateStartInfo(string root)
    {
        var executable = Path.GetFullPath(Path.Combine(root, "TorreRa.exe"));
        return new ProcessStartInfo(executable)
        {
            WorkingDirectory = Path.GetFullPath(root),
            UseShellExecute = false,
            Environment = { [AuthorizationVariable] = executable }
        };
    }
}
