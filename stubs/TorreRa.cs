// Stand-in for the game client TorreRa.exe. When started it appends one line to client-started.txt
// in its working directory: that directory, and whether the launcher authorized it.
using System;
using System.IO;
using System.Reflection;

internal static class TorreRa
{
    private static void Main()
    {
        var self = Path.GetFullPath(Assembly.GetEntryAssembly().Location);
        var authorized = Environment.GetEnvironmentVariable("TORRERA_LAUNCHER_CLIENT") == self;
        File.AppendAllText("client-started.txt", Environment.CurrentDirectory + " authorized=" + authorized + Environment.NewLine);
    }
}
