// Stand-in for the game: it only says that it started, and in which folder.
using System;

public static class Game
{
    public static void Main()
    {
        Console.WriteLine("POOL LIVE GLOBAL stand-in game started in " + AppDomain.CurrentDomain.BaseDirectory);
    }
}
