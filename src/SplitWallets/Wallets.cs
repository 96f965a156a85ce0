/*
 * Keeps per-player wallets on top of the game's single bank balance. The host owns the Ledger:
 * each half-second tick it applies guests' transaction, give and shared-account requests, then
 * splits any bank change no request explained among the players present, and publishes the packed
 * ledger and settings. Guests only send requests and copy the published state down in Read.
 * Requests travel as '|'-separated fields and the ledger as '='/';'-separated lines, which is why
 * names pass through Clean. Reset clears every static, including the load flag, so the next
 * session reloads and republishes from scratch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using BELTEBEX.PrivonorCommon;

namespace SplitWallets
{
    /// <summary>
    /// Balances are kept in FortifyApi's shared-state table: two guests running this mod can keep
    /// taking money out of the same bank without either of them overwriting the other, and each
    /// transaction records whose wallet it came out of. Guests that don't run the mod just play
    /// with the host's balance, the same as today.
    /// </summary>
    internal static class Wallets
    {
        /// <summary>
        /// Requests, shared state and the save are matched only by these strings, so host and
        /// guests must use the same ones.
        /// </summary>
        const string TxKey = "sw_tx";
        const string GiveKey = "sw_give";
        const string StateKey = "sw_w";
        const string SaveKey = "wallets";

        /// <summary>Each player's share, by player code. A player who hasn't been paid doesn't appear here yet.</summary>
        public static readonly Dictionary<string, float> Ledger = new();
        /// <summary>
        /// Names is filled from Present on the host and from packed lines on guests; Log keeps at
        /// most 30 notes, dropping the oldest.
        /// </summary>
        public static readonly Dictionary<string, string> Names = new();
        public static readonly List<string> Log = new();

        /// <summary>
        /// NaN means no bank reading yet, so the first tick takes the current bank as its baseline
        /// instead of counting it as income. _residual is bank change not yet explained by a
        /// request, _residualSince when it last moved (-1 when nothing is pending), _residualSeen
        /// its value then.
        /// </summary>
        static float _lastBank = float.NaN;
        static float _residual, _residualSince = -1f, _residualSeen;
        /// <summary>
        /// Ticks run on unscaled time, so slowing or pausing game time doesn't hold up settling.
        /// </summary>
        static float _nextTick;

        /// <summary>This player's own code, or "host" if they haven't been given one.</summary>
        public static string MyId
        {
            get
            {
                // Any failure falls back to "host", the same id Present gives a local host with no
                // player code.
                try { var p = Player.Local; var c = p != null ? p.PlayerCode : null; return string.IsNullOrEmpty(c) ? "host" : c; }
                catch { return "host"; }
            }
        }

        /// <summary>
        /// PretendGuest only changes Guest, which feeds Mine and Describe; the host-side paths test
        /// FortifyApi.IsGuest directly, so the switch doesn't stop the host running the ledger.
        /// </summary>
        public static bool Guest => FortifyApi.IsGuest || PretendGuest;

        public static float Bank
        {
            get
            {
                try { var m = NetworkSingleton<MoneyManager>.Instance; return m != null ? m.onlineBalance : 0f; }
                catch { return 0f; }
            }
        }

        /// <summary>True while there are at least two players here, which is when a bank has any other owners.</summary>
        public static bool Coop => Present().Count >= 2;

        /// <summary>What this player has coming out of the bank. An empty wallet on co-op spends nothing.</summary>
        public static float Mine
        {
            get
            {
                if (Guest) { return Ledger.TryGetValue(MyId, out var g) ? g : 0f; }
                // With no entry yet, a guest sees 0 but the host sees the whole bank, as before
                // the first tick seeds wallets.
                return Ledger.TryGetValue(MyId, out var v) ? v : Bank;
            }
        }

        /// <summary>
        /// DevExtra rows are appended to every Present result, so they get ledger entries and equal
        /// shares of income like real players.
        /// </summary>
        internal static readonly List<(string id, string name)> DevExtra = new();

        public static void Reset()
        {
            Ledger.Clear(); Names.Clear(); Log.Clear();
            _lastBank = float.NaN; _residual = 0f; _residualSince = -1f;
            // Clearing _loaded makes the next host tick reload the save; nulling the last strings
            // forces the next Share or Read to act even if nothing changed.
            _loaded = false; _lastShared = null; _lastCfg = null;
            CrewCut = 50; AnyoneTakes = false; PayShared = false;
        }

        /// <summary>Who's playing right now, for showing a row for each of them. Local player included.</summary>
        public static List<(string id, string name)> Present()
        {
            var r = new List<(string, string)>();
            try
            {
                var players = Player.PlayerList;
                for (int i = 0; players != null && i < players.Count; i++)
                {
                    var p = players[i];
                    if (p == null) { continue; }
                    var id = p.PlayerCode;
                    // A player without a code is kept only when it is the local host, under
                    // "host"; codeless remote players get no row, wallet or share.
                    if (string.IsNullOrEmpty(id)) { id = p.IsLocalPlayer && !FortifyApi.IsGuest ? "host" : null; }
                    if (id == null) { continue; }
                    string nm = null;
                    try { nm = p.PlayerName; } catch { }
                    r.Add((id, string.IsNullOrEmpty(nm) ? "Player" : nm));
                }
            }
            catch { }
            r.AddRange(DevExtra);
            return r;
        }

        public static bool Known(string id) => Ledger.ContainsKey(id);

        /// <summary>A transaction, sent to the host, which settles the ledger. The host only notes its own incoming money.</summary>
        public static void Report(string name, float amount)
        {
            if (Mathf.Abs(amount) < 0.005f) { return; }
            // On the host, positive amounts are only noted unless the name mentions a deposit, ATM
            // or refund: that money is left in the bank change and split as income. Spending and
            // those named cases are reported as requests, as a guest's are.
            if (!FortifyApi.IsGuest)
            {
                var n = (name ?? "").ToLowerInvariant();
                if (!(amount < 0f) && !n.Contains("deposit") && !n.Contains("atm") && !n.Contains("refund"))
                {
                    Note(name + ": " + Money(amount) + " (shared)");
                    return;
                }
            }
            // Fields are id|amount|name|source; source is CrewId only for spending while PayShared
            // is set, telling the host to charge the shared account first.
            FortifyApi.SendRequest(TxKey,
                MyId + "|" + amount.ToString(CultureInfo.InvariantCulture) + "|" + Clean(name) + "|" + (PayShared && amount < 0f ? CrewId : "me"));
        }

        /// <summary>A guest sending money to another person's wallet.</summary>
        public static void Give(string to, float amount)
        {
            if (amount <= 0f || string.IsNullOrEmpty(to)) { return; }
            // Fields are from|to|amount; the sender's balance is checked by the host, not here.
            FortifyApi.SendRequest(GiveKey, MyId + "|" + to + "|" + amount.ToString(CultureInfo.InvariantCulture));
        }

        static string Clean(string s) => (s ?? "").Replace('|', '/').Replace(';', ',');
        /// <summary>
        /// Rounds to whole dollars in the current culture, e.g. -1234.6 gives "-$1,235" under
        /// English formatting.
        /// </summary>
        static string Money(float v) => (v < 0f ? "-$" : "$") + Mathf.Abs(v).ToString("N0");
        static void Note(string s) { Log.Add(s); if (Log.Count > 30) { Log.RemoveAt(0); } }

        public static void Update()
        {
            if (Time.unscaledTime < _nextTick) { return; }
            _nextTick = Time.unscaledTime + 0.5f;

            if (FortifyApi.IsGuest)
            {
                // The host does the bank. A guest just reads what everyone's balances are, so the
                // window shows the same numbers on their screen.
                Read();
                return;
            }
            // Loading before seeding keeps saved wallets from being overwritten by fresh zero
            // entries.
            if (!_loaded) { _loaded = true; Load(); }

            var bank = Bank;
            var present = Present();
            foreach (var p in present)
            {
                Names[p.id] = p.name;
                // A player who's never been paid starts at zero, not at a share of whatever the host's
                // already got. Only the player who's there when the mod starts keeps the existing bank.
                if (!Ledger.ContainsKey(p.id)) { Ledger[p.id] = Ledger.Count == 0 && p.id == MyId ? bank : 0f; }
            }

            // Money that came in while the mod was running but wasn't anyone's withdrawal builds up
            // until it settles, then goes out equally across whoever's here.
            if (float.IsNaN(_lastBank)) { _lastBank = bank; }
            // Every bank change is added here and each applied transaction subtracts its full
            // amount below, so what remains is change nobody reported. A guest's reported -50
            // purchase adds -50 when the bank drops and removes it again when applied, leaving 0.
            _residual += bank - _lastBank;
            _lastBank = bank;

            foreach (var s in FortifyApi.TakeRequests(TxKey))
            {
                var p = s.Split('|');
                if (p.Length < 2 || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) { continue; }
                var bill = p.Length > 2 ? p[2] : "bank";
                var left = v;
                if (p.Length > 3 && p[3] == CrewId && v < 0f)
                {
                    // The shared account covers up to its positive balance and the player pays the
                    // rest: a -80 bill with 50 shared leaves it at 0 and charges the player -30.
                    var fromCrew = Mathf.Min(-v, Mathf.Max(0f, Crew));
                    if (fromCrew > 0f)
                    {
                        Ledger[CrewId] = Crew - fromCrew;
                        left = v + fromCrew;
                        Note($"{NameOf(p[0])}: {bill} {Money(-fromCrew)} from the shared account");
                    }
                }
                // A bill fully covered by the shared account leaves nothing for the player's
                // wallet.
                if (Mathf.Abs(left) >= 0.005f)
                {
                    Ledger.TryGetValue(p[0], out var have);
                    Ledger[p[0]] = have + left;
                    Note($"{NameOf(p[0])}: {bill} {Money(left)}");
                }
                // The whole amount is removed whoever paid, since all of it showed up in the bank
                // change; a request arriving a tick before the bank moves briefly leaves the
                // opposite amount pending until the bank catches up.
                _residual -= v;
            }
            foreach (var s in FortifyApi.TakeRequests(GiveKey))
            {
                var p = s.Split('|');
                // Gives move money between wallets only, so the bank and the residual stay
                // untouched.
                if (p.Length < 3 || !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || v <= 0f) { continue; }
                Ledger.TryGetValue(p[0], out var from);
                // An id with no entry counts as 0, so an unknown sender can never give.
                if (from < v) { Note($"{NameOf(p[0])} tried to give {Money(v)} but only has {Money(from)}"); continue; }
                Ledger[p[0]] = from - v;
                Ledger.TryGetValue(p[1], out var to);
                Ledger[p[1]] = to + v;
                Note($"{NameOf(p[0])} gave {NameOf(p[1])} {Money(v)}");
            }
            // Positive amounts move wallet money into the shared account, negative ones take it
            // out; the host may always take, others only when AnyoneTakes is set.
            foreach (var s in FortifyApi.TakeRequests(TakeKey))
            {
                var p = s.Split('|');
                if (p.Length < 2 || !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) { continue; }
                Ledger.TryGetValue(p[0], out var have);
                if (v > 0f)
                {
                    if (have < v) { Note($"{NameOf(p[0])} tried to put {Money(v)} in the shared account but only has {Money(have)}"); continue; }
                    Ledger[p[0]] = have - v;
                    Ledger[CrewId] = Crew + v;
                    Note(NameOf(p[0]) + " put " + Money(v) + " in the shared account");
                }
                else
                {
                    var take = -v;
                    if (p[0] != MyId && !AnyoneTakes) { Note(NameOf(p[0]) + " can't take from the shared account (the host hasn't allowed it)"); }
                    else if (Crew < take) { Note($"{NameOf(p[0])} tried to take {Money(take)} but the shared account only has {Money(Crew)}"); }
                    else
                    {
                        Ledger[CrewId] = Crew - take;
                        Ledger[p[0]] = have + take;
                        Note(NameOf(p[0]) + " took " + Money(take) + " from the shared account");
                    }
                }
            }

            // Three seconds with no withdrawal in between is taken as money settling in from a sale,
            // a job or something else, and it's shared.
            if (Mathf.Abs(_residual) < 0.01f) { _residual = 0f; _residualSince = -1f; }
            else if (_residualSince < 0f || Mathf.Abs(_residual - _residualSeen) > 0.01f)
            {
                _residualSince = Time.unscaledTime; _residualSeen = _residual;
            }
            else if (Time.unscaledTime - _residualSince > 3f && present.Count > 0)
            {
                // Incoming money is shared by the host's chosen cut: that much goes to the shared
                // account and the rest is split between everyone. An outgoing bill comes out of the
                // shared account first and whatever's left is split between everyone's wallets.
                var each = _residual;
                if (each > 0f)
                {
                    // With 200 incoming and a cut of 25, the shared account gets 50 and three
                    // players get 50 each.
                    var pot = each * CrewCut / 100f;
                    if (pot > 0f) { Ledger[CrewId] = Crew + pot; each -= pot; }
                    Note($"{Money(_residual)} came in: {Money(pot)} to the shared account, {Money(each)} split between {present.Count} player{(present.Count == 1 ? "" : "s")}");
                }
                else
                {
                    // With -90 outgoing and 30 shared, the shared account drops to 0 and three
                    // players are charged -20 each; wallets have no floor and can go negative.
                    var fromCrew = Mathf.Min(-each, Mathf.Max(0f, Crew));
                    if (fromCrew > 0f) { Ledger[CrewId] = Crew - fromCrew; each += fromCrew; }
                    Note($"{Money(_residual)} went out: {Money(-fromCrew)} from the shared account, {Money(each)} split between {present.Count} player{(present.Count == 1 ? "" : "s")}");
                }
                if (Mathf.Abs(each) >= 0.005f)
                {
                    // The present.Count > 0 check above keeps this division defined.
                    var d = each / present.Count;
                    foreach (var p in present)
                    {
                        Ledger.TryGetValue(p.id, out var have);
                        Ledger[p.id] = have + d;
                    }
                }
                // Clearing both lets the next change start a new wait.
                _residual = 0f; _residualSince = -1f;
            }

            // With only one player here, their wallet is whatever of the bank isn't in the shared account.
            if (present.Count == 1 && Ledger.ContainsKey(present[0].id))
            {
                // Runs after every split, so a lone player's wallet always reconciles with the
                // bank no matter what the residual did.
                Ledger[present[0].id] = bank - Crew;
            }

            // Called every host tick; Share throttles itself to once a second.
            Share();
        }

        static string NameOf(string id)
        {
            if (id == CrewId) { return "Shared account"; }
            // Unknown ids show as their raw code.
            return Names.TryGetValue(id, out var n) ? n : id;
        }

        /// <summary>How much incoming money goes into the shared account instead of being split off to personal wallets (0-100, host's chosen cut).</summary>
        public static int CrewCut = 50;
        /// <summary>Whether anyone, not just the host, can take from the shared account.</summary>
        public static bool AnyoneTakes;
        /// <summary>Whether this player's spending comes out of the shared account first.</summary>
        public static bool PayShared;

        /// <summary>One line per wallet: id, amount, display name.</summary>
        static string Pack()
        {
            // Each wallet becomes "id=amount=name;", amounts to two decimals in invariant form,
            // e.g. "crew=125.5=Shared account;"; the trailing ';' leaves an empty piece that
            // Unpack skips for having under two fields.
            var sb = new StringBuilder();
            foreach (var kv in Ledger) { sb.Append(kv.Key).Append('=')
                    .Append(kv.Value.ToString("0.##", CultureInfo.InvariantCulture)).Append('=')
                    .Append(Clean(NameOf(kv.Key))).Append(';'); }
            return sb.ToString();
        }

        /// <summary>
        /// The last string written on the host or applied on a guest, shared by Share, Read and
        /// Load so unchanged state is neither rewritten nor reparsed.
        /// </summary>
        static string _lastShared, _lastCfg;
        static float _nextShare;

        /// <summary>
        /// The host writes the ledger and the host's settings where everyone can read them, about
        /// once a second and only when something's actually different.
        /// </summary>
        static void Share()
        {
            if (Time.unscaledTime < _nextShare) { return; }
            _nextShare = Time.unscaledTime + 1f;
            var now = Pack();
            // Comparing packed strings means only changes visible at two decimals are republished.
            if (now != _lastShared) { _lastShared = now; FortifyApi.ShareState(StateKey, now); }
            var cfg = CfgString();
            if (cfg != _lastCfg) { _lastCfg = cfg; FortifyApi.ShareState(CfgKey, cfg); }
        }

        static void Unpack(string s)
        {
            // Entries are merged into the Ledger, not replacing it, so callers clear it first.
            if (string.IsNullOrEmpty(s)) { return; }
            foreach (var part in s.Split(';'))
            {
                var p = part.Split('=');
                if (p.Length >= 2 && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                {
                    Ledger[p[0]] = v;
                    if (p.Length >= 3 && p[2].Length > 0) { Names[p[0]] = p[2]; }
                }
            }
        }

        /// <summary>
        /// Gives "cut|flag", e.g. "50|1"; PayShared stays out as each player's own choice, carried
        /// in their reports instead.
        /// </summary>
        static string CfgString() => CrewCut.ToString(CultureInfo.InvariantCulture) + "|" + (AnyoneTakes ? "1" : "0");

        static void ReadCfg(string cfg)
        {
            if (string.IsNullOrEmpty(cfg)) { return; }
            var p = cfg.Split('|');
            // An unparsable cut keeps the current one; a missing second field keeps AnyoneTakes.
            if (int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var cut)) { CrewCut = Mathf.Clamp(cut, 0, 100); }
            if (p.Length > 1) { AnyoneTakes = p[1] == "1"; }
        }

        /// <summary>A guest copies the ledger and the host's settings down so their window matches.</summary>
        static void Read()
        {
            var cfg = FortifyApi.SharedState(CfgKey);
            if (cfg != null && cfg != _lastCfg) { _lastCfg = cfg; ReadCfg(cfg); }
            var now = FortifyApi.SharedState(StateKey);
            if (now == null || now == _lastShared) { return; }
            // The snapshot replaces the guest's ledger wholesale, so no local entries survive it.
            _lastShared = now; Ledger.Clear(); Unpack(now);
        }

        /// <summary>
        /// 0 until the first cut, deposit or bill creates the entry; "crew" shares its key space
        /// with player codes.
        /// </summary>
        public static float Crew => Ledger.TryGetValue(CrewId, out var v) ? v : 0f;

        /// <summary>The ledger key for the shared account.</summary>
        public const string CrewId = "crew";

        /// <summary>What a purchase is paid out of: the buyer's own wallet, or the shared account when set that way.</summary>
        public static float Spendable => PayShared ? Crew : Mine;

        /// <summary>Whether this player may take from the shared account.</summary>
        public static bool CanTake => !FortifyApi.IsGuest || AnyoneTakes;

        /// <summary>Moves between a player's wallet and the shared account. Positive puts money in, negative takes it out.</summary>
        public static void MoveToCrew(float amount)
        {
            // Amounts under 50 cents are dropped, so a zero move never reaches the host; balances
            // are checked there, not here.
            if (Mathf.Abs(amount) < 0.5f) { return; }
            FortifyApi.SendRequest(TakeKey, MyId + "|" + amount.ToString(CultureInfo.InvariantCulture));
        }
        const string TakeKey = "sw_take";

        /// <summary>The host's cut of incoming money that goes to the shared account rather than into wallets, 0-100.</summary>
        public static void SetCut(int cut)
        {
            // The new cut reaches guests through the host's next Share, as its config string
            // changes.
            if (FortifyApi.IsGuest) { return; }
            CrewCut = Mathf.Clamp(cut, 0, 100);
        }

        /// <summary>Writes the ledger and the host's settings to the save.</summary>
        public static void Save()
        {
            // Only the host writes the save, since guests' ledgers are copies.
            if (FortifyApi.IsGuest) { return; }
            FortifyApi.SetData(SaveKey, Pack());
            FortifyApi.SetData("wallets_cfg", CfgString());
        }

        const string CfgKey = "sw_cfg";

        public static void Load()
        {
            // An empty or missing save leaves an empty ledger, so the next tick seeds the host
            // with the whole bank again; setting _loaded stops Update from loading a second time.
            Ledger.Clear(); Unpack(FortifyApi.GetData(SaveKey));
            _loaded = true;
            ReadCfg(FortifyApi.GetData("wallets_cfg"));
            _lastCfg = null; // make the host's next share re-write these
            if (Ledger.Count > 0) { FortifyApi.Log($"Split Wallets: {Ledger.Count} wallet(s) loaded for this save."); }
        }
        static bool _loaded;

        /// <summary>Makes this player count as a guest for testing (a dev switch, not a settings item).</summary>
        public static bool PretendGuest;

        public static string Describe()
        {
            // A one-line debug summary with every wallet and the last six notes; the range clamps
            // to fewer when the Log is shorter.
            var sb = new StringBuilder($"bank {Money(Bank)}, mine {Money(Mine)} ({MyId}), shared {Money(Crew)} cut {CrewCut}% payShared {PayShared} anyoneTakes {AnyoneTakes}, guest {Guest}, residual {_residual:0.##}; ");
            foreach (var kv in Ledger) { sb.Append(NameOf(kv.Key)).Append(' ').Append(Money(kv.Value)).Append("; "); }
            sb.Append("| ").Append(string.Join(" / ", new List<string>(Log).GetRange(Math.Max(0, Log.Count - 6), Math.Min(6, Log.Count))));
            return sb.ToString();
        }
    }
}
