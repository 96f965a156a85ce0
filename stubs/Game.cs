// Stand-in for the game's own assemblies (Il2CppScheduleOne.*): the bank, the players, the lobby and
// the save, set up by the host's part. In a lobby the crew's bank is the lobby folder's file "bank",
// so every player's process sees one bank, as the game's server keeps it.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppSteamworks;

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> where T : class { public static T Instance { get; set; } }
    public class NetworkSingleton<T> where T : class { public static T Instance { get; set; } }
}

namespace Il2CppScheduleOne.Networking
{
    public class Lobby : Singleton<Lobby> { public CSteamID LobbySteamID = CSteamID.Nil; }
}

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : Singleton<LoadManager> { public string LoadedGameFolderPath; }

    public class SaveManager : Singleton<SaveManager>
    {
        /// <summary>The game's own save; the stand-in keeps nothing of its own.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save() { }
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        float _balance;

        static string BankFile()
        {
            var folder = SteamMatchmaking.GameFolder();
            return folder == null ? null : Path.Combine(folder, "bank");
        }

        public float onlineBalance
        {
            get
            {
                var f = BankFile();
                return f == null ? _balance : File.Exists(f) ? float.Parse(File.ReadAllText(f), CultureInfo.InvariantCulture) : 0f;
            }
            set
            {
                var f = BankFile();
                if (f == null) { _balance = value; } else { SteamMatchmaking.Write(f, value.ToString(CultureInfo.InvariantCulture)); }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float sync___get_value_onlineBalance() => onlineBalance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateOnlineTransaction(string _transaction_Name, float _unit_Amount, float _quantity, string _transaction_Note)
        {
            onlineBalance += _unit_Amount * _quantity;
        }
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player
    {
        public static Player Local;
        public static List<Player> PlayerList = new();
        public string PlayerCode, PlayerName;
        public bool IsLocalPlayer;
    }
}
