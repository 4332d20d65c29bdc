// Stand-in for the game host: only the members that WorldConfigs calls, plus the setter that
// the host's part uses. The real types come with the game.
using System;
using System.Collections.Generic;

/// <summary>
/// Base class of a mod's entry point; the game calls GameStartDone once it has started.
/// </summary>
public abstract class ModApiAbstract
{
    public virtual void GameStartDone()
    {
    }
}

public enum EnumGamePrefs
{
    UserDataFolder,
    GameWorld,
    GameName
}

/// <summary>
/// The game's settings; keeps each value that the host sets.
/// </summary>
public static class GamePrefs
{
    private static Dictionary<EnumGamePrefs, string> values = new Dictionary<EnumGamePrefs, string>();

    public static string GetString(EnumGamePrefs pref)
    {
        string value;
        values.TryGetValue(pref, out value);
        return value;
    }

    public static void SetString(EnumGamePrefs pref, string value)
    {
        values[pref] = value;
    }
}

/// <summary>
/// The game's log; writes each line to standard output.
/// </summary>
public static class Log
{
    public static void Out(string message)
    {
        Console.WriteLine(message);
    }
}
