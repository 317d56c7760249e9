// Stand-in for a printer maker's installer program on a driver disk: built at each start into
// run/driver-disk/Setup.exe; it records that it ran (setup-ran.txt beside it) and exits with code 0.
using System;
using System.IO;

internal static class Setup
{
    private static int Main(string[] args)
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        File.AppendAllText(Path.Combine(here, "setup-ran.txt"), DateTime.Now.ToString("o") + " " + string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
