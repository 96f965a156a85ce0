using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine;

namespace BELTEBEX.PrivonorCommon;

/// <summary>
/// What a mod needs of the game: load, save and unload events, data kept with the save, requests to
/// the host and state shared with the crew over the lobby, keys, and menus that free the cursor.
/// </summary>
public static class FortifyApi
{
    public static event Action AfterLoad, BeforeSave, Unloaded;

    static MelonMod _mod;
    static string _id;
    static bool _loaded;
    static readonly Dictionary<string, string> Data = new();
    static readonly Dictionary<string, List<string>> Requests = new();
    static readonly HashSet<string> Menus = new();

    public static void Init(MelonMod mod, string id, string name)
    {
        mod.HarmonyInstance.Patch(AccessTools.Method(typeof(SaveManager), nameof(SaveManager.Save)),
            new HarmonyMethod(typeof(FortifyApi), nameof(OnSave)));
        _mod = mod;
        _id = id;
        MelonPreferences.CreateCategory(id, name);
    }

    /// <summary>The local player exists. Leaving the game after a load raises Unloaded once.</summary>
    public static bool InGame
    {
        get
        {
            if (Player.Local != null) { return true; }
            if (_loaded)
            {
                _loaded = false;
                Data.Clear();
                Requests.Clear();
                Unloaded?.Invoke();
            }
            return false;
        }
    }

    public static bool DataReady => NetworkSingleton<MoneyManager>.Instance != null;

    /// <summary>Raises AfterLoad on the first frame the game's data is ready, and takes in arrived messages.</summary>
    public static void Frame()
    {
        if (!_loaded && DataReady)
        {
            _loaded = true;
            var file = DataFile();
            if (file != null && File.Exists(file))
            {
                foreach (var line in File.ReadAllLines(file))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0) { Data[line[..tab]] = line[(tab + 1)..]; }
                }
            }
            AfterLoad?.Invoke();
        }
        if (LobbyId() == CSteamID.Nil) { return; }
        while (SteamNetworking.IsP2PPacketAvailable(out var size))
        {
            var buffer = new byte[size];
            if (!SteamNetworking.ReadP2PPacket(buffer, size, out var read, out _)) { break; }
            var text = Encoding.UTF8.GetString(buffer, 0, (int)read);
            int nl = text.IndexOf('\n');
            if (nl > 0) { Queue(text[..nl]).Add(text[(nl + 1)..]); }
        }
    }

    static CSteamID LobbyId() => Singleton<Lobby>.Instance?.LobbySteamID ?? CSteamID.Nil;

    /// <summary>In a lobby that another player owns.</summary>
    public static bool IsGuest
    {
        get
        {
            var lobby = LobbyId();
            return lobby != CSteamID.Nil && SteamMatchmaking.GetLobbyOwner(lobby) != SteamUser.GetSteamID();
        }
    }

    static List<string> Queue(string key)
    {
        if (!Requests.TryGetValue(key, out var q)) { Requests[key] = q = new List<string>(); }
        return q;
    }

    /// <summary>The host queues the request for itself; a guest sends it to the lobby's owner.</summary>
    public static void SendRequest(string key, string value)
    {
        if (!IsGuest) { Queue(key).Add(value); return; }
        var bytes = Encoding.UTF8.GetBytes(key + "\n" + value);
        SteamNetworking.SendP2PPacket(SteamMatchmaking.GetLobbyOwner(LobbyId()), bytes, (uint)bytes.Length, EP2PSend.k_EP2PSendReliable);
    }

    /// <summary>The requests queued under this key, oldest first; the queue is emptied.</summary>
    public static List<string> TakeRequests(string key) => Requests.Remove(key, out var q) ? q : new List<string>();

    public static void ShareState(string key, string value)
    {
        var lobby = LobbyId();
        if (lobby != CSteamID.Nil) { SteamMatchmaking.SetLobbyData(lobby, key, value); }
    }

    /// <summary>What the host shared under this key, or null when unset or solo.</summary>
    public static string SharedState(string key)
    {
        var lobby = LobbyId();
        var value = lobby == CSteamID.Nil ? "" : SteamMatchmaking.GetLobbyData(lobby, key);
        return value == "" ? null : value;
    }

    public static void SetData(string key, string value) => Data[key] = value;

    public static string GetData(string key) => Data.TryGetValue(key, out var v) ? v : null;

    /// <summary>The mod's data file in the loaded save's folder, or null when no save is loaded.</summary>
    static string DataFile()
    {
        var folder = Singleton<LoadManager>.Instance?.LoadedGameFolderPath;
        return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, _id + ".txt");
    }

    /// <summary>Runs before the game saves: lets the mod set its data, then writes it beside the save.</summary>
    static void OnSave()
    {
        BeforeSave?.Invoke();
        var file = DataFile();
        if (file == null) { return; }
        var sb = new StringBuilder();
        foreach (var kv in Data) { sb.Append(kv.Key).Append('\t').Append(kv.Value).Append('\n'); }
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, sb.ToString());
    }

    public static bool KeyDown(KeyCode key) => InGame && Keys.RawDown(key);

    public static void OpenMenu(string name) { Menus.Add(name); UpdateCursor(); }

    public static void CloseMenu(string name) { Menus.Remove(name); UpdateCursor(); }

    /// <summary>The cursor is free while any menu is open.</summary>
    static void UpdateCursor()
    {
        UnityEngine.Cursor.lockState = Menus.Count > 0 ? CursorLockMode.None : CursorLockMode.Locked;
        UnityEngine.Cursor.visible = Menus.Count > 0;
    }

    public static void Log(string text) => _mod?.LoggerInstance.Msg(text);
}
