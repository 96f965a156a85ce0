using System;
using System.IO;
using System.Linq;
using Example;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using SplitWallets;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plays the host's part through example/'s Host, with game time stepping at once.</summary>
static class Play
{
    /// <summary>The loader starts the mod once in this process, as MelonLoader does; this is what it logged.</summary>
    public static readonly string StartLog = Output(() => Host.Mod = Host.Load());

    public static void Start(params string[] args)
    {
        Host.Fast = true;
        Wallets.DevExtra.Clear();
        Host.Start(args);
    }

    /// <summary>Red (1, the host with 1000 in the bank) and Blue (2) in a new lobby.</summary>
    public static void Coop(params string[] more) =>
        Start(new[] { "--me", "1", "--players", "1=Red,2=Blue", "--lobby", Random.Shared.Next(1000, int.MaxValue).ToString(), "--bank", "1000" }.Concat(more).ToArray());

    public static string Do(params string[] lines) => string.Concat(lines.Select(Host.Do));

    public static float Wallet(string id) => Wallets.Ledger.TryGetValue(id, out var v) ? v : float.NaN;

    /// <summary>Switches the stand-ins' own player, as if this process were that player's.</summary>
    public static void As(string me)
    {
        SteamUser.Me = new CSteamID(ulong.Parse(me));
        foreach (var p in Player.PlayerList) { p.IsLocalPlayer = p.PlayerCode == me; }
        Player.Local = Player.PlayerList.Find(p => p.IsLocalPlayer);
    }

    public static bool Shows(string text) => GUI.Drawn.Any(d => d.text == text);

    public static (string kind, Rect rect, string text, bool enabled) Button(string text, int nth = 0) =>
        GUI.Drawn.Where(d => d.kind == "button" && d.text == text).ElementAt(nth);

    public static void Click(string text, int nth = 0)
    {
        var r = Button(text, nth).rect;
        Do($"click {(int)r.x + 1} {(int)r.y + 1}");
    }

    /// <summary>What the console printed while the action ran.</summary>
    public static string Output(Action action)
    {
        var was = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); } finally { Console.SetOut(was); }
        return log.ToString();
    }
}
