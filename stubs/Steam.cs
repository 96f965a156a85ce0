// Stand-in for Steamworks (Il2CppSteamworks): lobbies and P2P messages between the players' processes on
// this machine. A lobby is the folder <temp>/steam-lobby-<id>/ holding owner, data/<key> and
// to-<steam id>/<n>.msg; each file is written under a temp name and then moved into place.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Networking;

namespace Il2CppSteamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public static readonly CSteamID Nil = new(0);
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID o && Equals(o);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.Equals(b);
        public static bool operator !=(CSteamID a, CSteamID b) => !a.Equals(b);
    }

    public enum EP2PSend { k_EP2PSendUnreliable, k_EP2PSendReliable }

    public static class SteamUser
    {
        /// <summary>This player's Steam id (set by the host's part).</summary>
        public static CSteamID Me;
        /// <summary>
        /// Steamworks takes this id from the signed-in account; here it is whatever was last
        /// assigned to Me, and Nil until then.
        /// </summary>
        public static CSteamID GetSteamID() => Me;
    }

    public static class SteamMatchmaking
    {
        public static string Folder(CSteamID lobby) => Path.Combine(Path.GetTempPath(), "steam-lobby-" + lobby.m_SteamID);

        /// <summary>The folder of the lobby the game is in, or null outside one.</summary>
        internal static string GameFolder()
        {
            var lobby = Singleton<Lobby>.Instance?.LobbySteamID ?? CSteamID.Nil;
            return lobby == CSteamID.Nil ? null : Folder(lobby);
        }

        internal static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, text);
            File.Move(tmp, path, true);
        }

        static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

        /// <summary>
        /// These setters always succeed here, whoever calls them. Steamworks lets only the lobby's
        /// current owner change the owner or the lobby data, and returns false for anyone else.
        /// </summary>
        public static bool SetLobbyOwner(CSteamID lobby, CSteamID owner) { Write(Path.Combine(Folder(lobby), "owner"), owner.ToString()); return true; }
        public static CSteamID GetLobbyOwner(CSteamID lobby) => ulong.TryParse(Read(Path.Combine(Folder(lobby), "owner")), out var id) ? new CSteamID(id) : CSteamID.Nil;
        public static bool SetLobbyData(CSteamID lobby, string key, string value) { Write(Path.Combine(Folder(lobby), "data", key), value); return true; }
        public static string GetLobbyData(CSteamID lobby, string key) => Read(Path.Combine(Folder(lobby), "data", key));
    }

    public static class SteamNetworking
    {
        static int _sent;

        /// <summary>The folder of messages to this player in the lobby the game is in, or null outside one.</summary>
        static string Inbox(CSteamID to)
        {
            var folder = SteamMatchmaking.GameFolder();
            return folder == null ? null : Path.Combine(folder, "to-" + to);
        }

        static string Next()
        {
            var dir = Inbox(SteamUser.Me);
            return dir == null || !Directory.Exists(dir) ? null : Directory.GetFiles(dir, "*.msg").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        }

        public static bool SendP2PPacket(CSteamID to, byte[] data, uint length, EP2PSend send)
        {
            var dir = Inbox(to);
            if (dir == null) { return false; }
            var name = $"{DateTime.UtcNow.Ticks:D19}-{Interlocked.Increment(ref _sent):D6}-{SteamUser.Me}.msg";
            // The send type is ignored. Every message is kept until it is read, as with a reliable
            // send, even when an unreliable one is asked for.
            SteamMatchmaking.Write(Path.Combine(dir, name), Convert.ToBase64String(data, 0, (int)length));
            return true;
        }

        public static bool IsP2PPacketAvailable(out uint size)
        {
            var next = Next();
            size = next == null ? 0 : (uint)Convert.FromBase64String(File.ReadAllText(next)).Length;
            return next != null;
        }

        public static bool ReadP2PPacket(byte[] dest, uint size, out uint read, out CSteamID remote)
        {
            var next = Next();
            read = 0; remote = CSteamID.Nil;
            if (next == null) { return false; }
            var data = Convert.FromBase64String(File.ReadAllText(next));
            File.Delete(next);
            read = (uint)Math.Min(size, data.Length);
            Array.Copy(data, dest, read);
            remote = new CSteamID(ulong.Parse(Path.GetFileNameWithoutExtension(next).Split('-')[2]));
            return true;
        }
    }
}
