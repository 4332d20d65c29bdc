using System;
using System.IO;

namespace WorldConfigs
{
    /// <summary>
    /// Does the game's part of a start and no more: sets the game's settings, creates the mod as the
    /// game does when it loads its mods, and tells it that the game has started.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: dotnet run --project example -- GAME_DIR USER_DATA_DIR WORLD GAME_NAME");
                return 1;
            }
            GamePrefs.SetString(EnumGamePrefs.UserDataFolder, args[1]);
            GamePrefs.SetString(EnumGamePrefs.GameWorld, args[2]);
            GamePrefs.SetString(EnumGamePrefs.GameName, args[3]);
            // Like the game's own data folder, so that dataPath/../Data is GAME_DIR/Data.
            UnityEngine.Application.dataPath = Path.Combine(args[0], "Game_Data");

            API mod = new API();
            mod.GameStartDone();
            return 0;
        }
    }
}
