// Stand-in for the Windows Forms DPI API of newer .NET, which net48 under Mono lacks. Mono has no
// process DPI mode, so SetHighDpiMode answers false, as the real call does when the mode was not set.
namespace System.Windows.Forms;

public enum HighDpiMode
{
    SystemAware = 1,
}

internal static class HighDpiModeExtensions
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
