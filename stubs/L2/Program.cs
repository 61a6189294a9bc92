// Stand-in for the game client (system\L2.exe) that START GAME runs: it records that it was started and exits.
using System;
using System.IO;

static class Program
{
    static void Main() => File.AppendAllText("game-started.log", $"{Environment.CurrentDirectory} {DateTime.Now:O}{Environment.NewLine}");
}
