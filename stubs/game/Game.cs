// Stand-in for the game "Game/Garrito Universe.exe" and for its downloaded setup, which can't be had here.
// It prints one line: its own file name, the folder it was started in and its arguments; then it exits 0.
using System;
using System.IO;
using System.Reflection;

static class Game {
    static void Main(string[] args) {
        Console.WriteLine(Path.GetFileName(Assembly.GetEntryAssembly().Location) + " started in " + Environment.CurrentDirectory + " with [" + string.Join(" ", args) + "]");
    }
}
