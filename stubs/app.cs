// Stand-in for the installed app (Velvitra.exe), which is not part of this project: it prints
// the folder it runs from, its working folder and SARK_DB_PATH, to show what the setup handed it.
using System;
using System.IO;

static class App
{
    static void Main()
    {
        Console.WriteLine("Velvitra stand-in: running from " + AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)
            + ", working folder " + Environment.CurrentDirectory
            + ", SARK_DB_PATH=" + Environment.GetEnvironmentVariable("SARK_DB_PATH"));
    }
}
