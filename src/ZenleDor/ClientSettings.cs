/*
 * Prepares the shared-settings folder under a root. It throws IOException when a file occupies
 * that name or when the existing folder is a reparse point; otherwise it creates the folder and
 * leaves any existing contents untouched.
 */
namespace ZenleDor;

internal static class ClientSettings
{
    internal static void EnsureDirectory(string root)
    {
        var settings = Path.Combine(Path.GetFullPath(root), "shared-settings");
        if (File.Exists(settings)) throw new IOException("A pasta de hotkeys foi substituída por um arquivo.");
        if (Directory.Exists(settings) && File.GetAttributes(settings).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("A pasta de hotkeys foi redirecionada. Verifique a instalação do cliente.");
        Directory.CreateDirectory(settings);
    }
}
