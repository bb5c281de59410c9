// Stand-in for the game launcher that the updater starts; the real one is another program.
// It only says that it started, on the console and in launcher.log in the folder it runs in.
using System;
using System.IO;

class Launcher
{
    static void Main()
    {
        Console.WriteLine("launcher started");
        File.AppendAllText("launcher.log", "launcher started" + Environment.NewLine);
    }
}
