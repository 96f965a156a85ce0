// The host's part that MelonLoader and the game play for the mod, on the stand-ins in stubs/:
// MelonLoader loads SplitWallets.dll and runs its frames, the game sets up the crew, the lobby, the
// bank and the save from the arguments, and Do plays the player's commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine;

namespace Example;

public static class Host
{
    public static MelonMod Mod;
    /// <summary>Frames step 1/30 s of game time at once instead of following the clock (for tests).</summary>
    public static bool Fast;
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static List<Player> _crew = new();
    static MoneyManager _money;

    /// <summary>MelonLoader's part: loads the mod, creates the type its MelonInfo names and starts it.</summary>
    public static MelonMod Load()
    {
        var asm = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SplitWallets.dll"));
        var mod = (MelonMod)Activator.CreateInstance(asm.GetCustomAttribute<MelonInfoAttribute>().SystemType);
        mod.OnInitializeMelon();
        return mod;
    }

    /// <summary>The game's part: --me CODE, --players "1=Red,2=Blue", --lobby N, --bank AMOUNT, --save DIR.</summary>
    public static void Start(params string[] args)
    {
        var opt = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2) { opt[args[i]] = args[i + 1]; }
        Mod ??= Load();
        Do("quit");
        var me = opt.GetValueOrDefault("--me", "1");
        _crew = opt.GetValueOrDefault("--players", me + "=Player").Split(',').Select(p => p.Split('='))
            .Select(p => new Player { PlayerCode = p[0], PlayerName = p[1], IsLocalPlayer = p[0] == me }).ToList();
        SteamUser.Me = new CSteamID(ulong.Parse(me));
        var lobby = opt.TryGetValue("--lobby", out var id) ? new CSteamID(ulong.Parse(id)) : CSteamID.Nil;
        Singleton<Lobby>.Instance = new Lobby { LobbySteamID = lobby };
        if (lobby != CSteamID.Nil && me == _crew[0].PlayerCode)
        {
            // The first player opens a new lobby, with nothing left from an earlier one.
            if (Directory.Exists(SteamMatchmaking.Folder(lobby))) { Directory.Delete(SteamMatchmaking.Folder(lobby), true); }
            SteamMatchmaking.SetLobbyOwner(lobby, SteamUser.Me);
        }
        Singleton<LoadManager>.Instance = new LoadManager { LoadedGameFolderPath = opt.GetValueOrDefault("--save") };
        Singleton<SaveManager>.Instance = new SaveManager();
        _money = new MoneyManager();
        if (opt.TryGetValue("--bank", out var bank)) { _money.onlineBalance = F(bank); }
        Do("load");
    }

    /// <summary>One frame: the mod's OnUpdate and OnGUI, with this frame's keys and click.</summary>
    public static void Frame()
    {
        Time.unscaledTime = Fast ? Time.unscaledTime + 1 / 30f : (float)Clock.Elapsed.TotalSeconds;
        Mod.OnUpdate();
        GUI.Drawn.Clear();
        Mod.OnGUI();
        Input.Down.Clear();
        GUI.Click = null;
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>The player's part: one command, and what it prints.</summary>
    public static string Do(string line)
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (w.FirstOrDefault())
            {
                case null: return "";
                case "key": Input.Down.Add(Enum.Parse<KeyCode>(w[1], true)); Frame(); return "";
                case "click": GUI.Click = (F(w[1]), F(w[2])); Frame(); return "";
                case "screen": return Screen();
                case "buy":
                    var shows = _money.sync___get_value_onlineBalance();
                    if (shows < F(w[2])) { return $"refused: {w[1]} costs ${F(w[2]):N0}, the bank shows ${shows:N0}\n"; }
                    _money.CreateOnlineTransaction(w[1], -F(w[2]), 1f, "shop");
                    return $"bought {w[1]}\n";
                case "earn": _money.CreateOnlineTransaction(w[1], F(w[2]), 1f, "income"); return "";
                case "save": Singleton<SaveManager>.Instance.Save(); return "";
                case "quit":
                    Player.Local = null;
                    Player.PlayerList = new List<Player>();
                    NetworkSingleton<MoneyManager>.Instance = null;
                    Frame();
                    return "";
                case "load":
                    Player.PlayerList = _crew;
                    Player.Local = _crew.Find(p => p.IsLocalPlayer);
                    NetworkSingleton<MoneyManager>.Instance = _money;
                    Frame();
                    return "";
                case "wait":
                    for (float end = Time.unscaledTime + F(w[1]); Time.unscaledTime < end;)
                    {
                        if (!Fast) { Thread.Sleep(33); }
                        Frame();
                    }
                    return "";
                case "dev":
                    var m = Mod.GetType().Assembly.GetType("SplitWallets.Dev").GetMethod(w[1]);
                    var a = m.GetParameters().Select((p, i) => Convert.ChangeType(w[i + 2], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                    return m.Invoke(null, a) + "\n";
                default: return $"unknown command: {w[0]}\n";
            }
        }
        catch (Exception e) { return $"{line}: {e.GetBaseException().Message}\n"; }
    }

    /// <summary>What the last frame drew: a line a text or button, a shadow copy left out.</summary>
    static string Screen()
    {
        var sb = new StringBuilder();
        var d = GUI.Drawn;
        for (int i = 0; i < d.Count; i++)
        {
            if (i + 1 < d.Count && d[i + 1].kind == "text" && d[i + 1].text == d[i].text && d[i + 1].rect.x == d[i].rect.x - 1) { continue; }
            sb.Append(d[i].kind == "button" ? $"[{d[i].text}]" : d[i].text).Append("  ").Append(d[i].rect)
                .Append(d[i].enabled ? "\n" : "  disabled\n");
        }
        return sb.ToString();
    }
}
