/*
 * Splits the game's bank into per-player wallets. Initialisation reads three preferences and hooks
 * the Wallets load, save and reset routines to the game's load, save and unload events. Once in
 * game and the save data is ready, OnUpdate patches MoneyManager once. A prefix reports every
 * online transaction's total to Wallets.Report, and a postfix swaps a guest's balance for
 * Wallets.Spendable. OnUpdate toggles the panel with the configured key or Escape. OnGUI draws the
 * corner wallet box, or the panel whose buttons call MoveToCrew, Give and SetCut or change the
 * settings, all through shared static state such as _open, _msg and _warnedAt.
 */
using BELTEBEX.PrivonorCommon;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.Money;
using MelonLoader;

[assembly: MelonInfo(typeof(SplitWallets.SwCore), "Split Wallets", "1.0.0", "Split Wallets")]
namespace SplitWallets;

/// <summary>
/// Mod entry: hooks the bank, draws the wallet display and the wallets panel.
/// </summary>
public sealed class SwCore : MelonMod
{
    /// <summary>
    /// Read with `?.Value != false`, so an entry that was never created counts as switched on.
    /// </summary>
    internal static MelonPreferences_Entry<bool>? GuestBalance;
    internal static MelonPreferences_Entry<bool>? Hud;
    private static KeyCode _key = KeyCode.F7;
    /// <summary>
    /// _ok becomes true only when initialisation finished, and gates both OnUpdate and OnGUI;
    /// _patched records that patching has been attempted.
    /// </summary>
    private static bool _ok, _patched;
    private static bool _open;
    private static string? _giveTo;

    /// <summary>
    /// Set by Say; OnGUI shows _msg in the panel for 5 seconds after _msgAt.
    /// </summary>
    private static string? _msg;
    private static float _msgAt;

    public override void OnInitializeMelon()
    {
        try
        {
            FortifyApi.Init(this, "SplitWallets", "Split Wallets");
            var cat = MelonPreferences.GetCategory("SplitWallets");
            GuestBalance = cat.CreateEntry("WalletAsBalance", true, "Guests see their own wallet",
                "In co-op, a guest's bank balance shows (and spends) their own share instead of the whole crew's bank.");
            Hud = cat.CreateEntry("ShowWallet", true, "Show your wallet",
                "In co-op, show your wallet in the top corner.");
            _key = Keys.Parse(cat.CreateEntry("PanelKey", "F7", "Wallets key",
                "Opens the wallets panel (everyone's share, and giving money to a crewmate).").Value, KeyCode.F7);

            // Reset is added before Load, so if handlers run in the order they were added, the
            // ledger is cleared before the save is read.
            FortifyApi.AfterLoad += Wallets.Reset;
            FortifyApi.AfterLoad += Wallets.Load;
            FortifyApi.BeforeSave += Wallets.Save;
            FortifyApi.Unloaded += Wallets.Reset;
            // Reached only if every step above succeeded; after a failure the mod stays inert.
            _ok = true;
            LoggerInstance.Msg("Split Wallets loaded. In co-op each player gets their own share of the bank; press " + _key + " to see everyone's wallet.");
        }
        catch (System.Exception e)
        {
            LoggerInstance.Error($"Split Wallets couldn't start: {e.Message}. It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
        }
    }

    private void Patch()
    {
        // Set before the try, so a failing patch is not retried on every frame.
        _patched = true;
        try
        {
            var harmony = HarmonyInstance;
            // Looks up the exact four-parameter overload (string, float, float, string); if it
            // isn't found, no prefix is added and the log line says "missing".
            var before = AccessTools.Method(typeof(MoneyManager), "CreateOnlineTransaction", new[] { typeof(string), typeof(float), typeof(float), typeof(string) });
            if (before != null)
                harmony.Patch(before, new HarmonyMethod(typeof(SwCore).GetMethod("BeforeTx", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            var after = AccessTools.Method(typeof(MoneyManager), "sync___get_value_onlineBalance");
            if (after != null)
                harmony.Patch(after, postfix: new HarmonyMethod(typeof(SwCore).GetMethod("AfterBalance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            LoggerInstance.Msg($"Split Wallets: watching bank transactions ({(before != null ? "ok" : "missing")}), guest balance ({(after != null ? "ok" : "missing")}).");
        }
        catch (System.Exception e)
        {
            LoggerInstance.Warning($"Split Wallets: couldn't hook the bank ({e.Message}).");
        }
    }

    /// <summary>
    /// Harmony matches prefix parameters to the original's by name, so these names must stay as
    /// they are; the fourth parameter is left out. The reported total is unit × quantity, e.g. 250
    /// × 2 = 500, and it is negative for spending, as in Dev.Spend. Returning void lets the
    /// original always run.
    /// </summary>
    private static void BeforeTx(string _transaction_Name, float _unit_Amount, float _quantity)
    {
        // Errors are swallowed so a failure in Wallets never stops the game's own transaction.
        try { Wallets.Report(_transaction_Name, _unit_Amount * _quantity); } catch { }
    }

    /// <summary>What a guest is shown and what they can spend.</summary>
    private static void AfterBalance(ref float __result)
    {
        try
        {
            // Overrides the accessor only for a guest whose ledger entry exists and who hasn't
            // turned the preference off; otherwise the whole crew bank passes through unchanged.
            if (Wallets.Guest && GuestBalance?.Value != false && Wallets.Known(Wallets.MyId))
                __result = Wallets.Spendable;
        }
        catch { }
    }

    public override void OnUpdate()
    {
        // Nothing runs before a successful initialisation or outside a game.
        if (!_ok || !FortifyApi.InGame) return;
        FortifyApi.Frame();
        // Patching waits until data is ready and happens at most once.
        if (!_patched && FortifyApi.DataReady) Patch();
        try
        {
            Wallets.Update();
            if (FortifyApi.KeyDown(_key))
            {
                // _open and the menu opened through FortifyApi are kept in step; every open or
                // close path changes both.
                _open = !_open;
                if (_open) FortifyApi.OpenMenu("sw_panel"); else FortifyApi.CloseMenu("sw_panel");
            }

            // Escape only closes, never opens.
            if (_open && Keys.RawDown(KeyCode.Escape))
            {
                _open = false;
                FortifyApi.CloseMenu("sw_panel");
            }
        }
        catch (System.Exception e)
        {
            // At most one warning per 30 seconds; OnGUI shares _warnedAt, so errors from update
            // and drawing share the same limit.
            if (Time.unscaledTime - _warnedAt > 30f)
            {
                _warnedAt = Time.unscaledTime;
                LoggerInstance.Warning("Split Wallets: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Starts at -100 so the first error is logged at once, since unscaledTime starts near 0.
    /// </summary>
    private static float _warnedAt = -100f;

    /// <summary>
    /// Used by Dev.Open; it sets the panel open rather than toggling it.
    /// </summary>
    internal static void DevOpen() { _open = true; FortifyApi.OpenMenu("sw_panel"); }

    /// <summary>
    /// Formats whole dollars with the sign first, e.g. -1234 gives "-$1,234".
    /// </summary>
    private static string M(float v) => (v < 0 ? "-$" : "$") + Mathf.Abs(v).ToString("N0");

    public override void OnGUI()
    {
        if (!_ok || !FortifyApi.InGame) return;
        try
        {
            // Scales from a 1080-pixel-high reference, clamped to 0.8–2: 720 gives 0.8, 2160 gives
            // 2.
            float s = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2f);
            // PretendGuest forces the co-op view for single-machine testing.
            bool coop = Wallets.Coop || Wallets.PretendGuest;
            // The corner box is hidden while the panel is open; a null Hud entry counts as on.
            if (coop && Hud?.Value != false && !_open)
            {
                var box = new Rect(Screen.width - 250 * s, 12 * s, 236 * s, 56 * s);
                Ui.Fill(box, new Color(0, 0, 0, 0.5f));
                // The asterisk marks the account purchases come from: beside the wallet when
                // paying from it, beside Shared when PayShared is set.
                Ui.Text(new Rect(box.x, box.y + 2 * s, box.width, 28 * s),
                    "Your wallet  " + M(Wallets.Mine) + (Wallets.PayShared ? "" : "  *"),
                    Mathf.RoundToInt(17 * s), Wallets.Mine < 0 ? new Color(1f, 0.5f, 0.5f) : new Color(0.55f, 0.85f, 1f), TextAnchor.MiddleCenter, true, true);
                Ui.Text(new Rect(box.x, box.y + 27 * s, box.width, 26 * s),
                    "Shared  " + M(Wallets.Crew) + (Wallets.PayShared ? "  *" : ""),
                    Mathf.RoundToInt(15 * s), new Color(1f, 0.85f, 0.45f), TextAnchor.MiddleCenter, true, true);
            }
            if (_open) Panel(s, coop);
        }
        catch (System.Exception e)
        {
            if (Time.unscaledTime - _warnedAt > 30f)
            {
                _warnedAt = Time.unscaledTime;
                MelonLogger.Warning("Split Wallets (drawing): " + e.Message);
            }
        }
    }

    private static void Panel(float s, bool coop)
    {
        var players = Wallets.Present();
        // Host means not a guest; the cut buttons and the take-permission toggle appear only for
        // the host.
        bool host = !FortifyApi.IsGuest;
        float w = 620 * s;
        // The height is 448, plus 62 when playing solo for the note, plus 54 per player row, with
        // at least one row. For example, co-op with 3 players at scale 1 gives 448 + 162 = 610.
        float h = (448 + (coop ? 0 : 62) + 54 * Mathf.Max(1, players.Count)) * s;
        var rect = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
        var blue = new Color(0.55f, 0.85f, 1f);
        var gold = new Color(1f, 0.85f, 0.45f);
        Ui.Fill(rect, new Color(0.05f, 0.08f, 0.12f, 0.96f));
        Ui.Frame(rect, blue, 3 * s);
        Ui.Text(new Rect(rect.x, rect.y + 12 * s, w, 44 * s), "SPLIT WALLETS", Mathf.RoundToInt(28 * s), blue, TextAnchor.MiddleCenter, true, true);
        Ui.Text(new Rect(rect.x, rect.y + 54 * s, w, 28 * s), "Crew bank: " + M(Wallets.Bank), Mathf.RoundToInt(18 * s), Color.white, TextAnchor.MiddleCenter, true, true);

        // y is a running cursor; each section draws at y and then moves it down.
        float y = rect.y + 92 * s;
        // The shared account first, then its controls and settings, then everyone's wallet.
        string me = Wallets.MyId;
        var meRect = new Rect(rect.x + 24 * s, y, w - 48 * s, 46 * s);
        Ui.Fill(meRect, new Color(0.45f, 0.35f, 0.1f, 0.45f));
        Ui.Text(new Rect(meRect.x + 12 * s, meRect.y, 220 * s, 46 * s), "Shared account", Mathf.RoundToInt(18 * s), gold, TextAnchor.MiddleLeft, true, true);
        Ui.Text(new Rect(meRect.x + 200 * s, meRect.y, 130 * s, 46 * s), M(Wallets.Crew), Mathf.RoundToInt(18 * s), Wallets.Crew < 0 ? new Color(1f, 0.5f, 0.5f) : new Color(0.6f, 1f, 0.6f), TextAnchor.MiddleRight, true, true);
        y += 52 * s;
        // Anyone can put money in from their own wallet; taking it out depends on Wallets.CanTake.
        Ui.Text(new Rect(rect.x + 36 * s, y, 110 * s, 34 * s), "Put in", Mathf.RoundToInt(15 * s), Color.white, TextAnchor.MiddleLeft, true, true);
        float bx = rect.x + 120 * s;
        // The same three amounts drive the put, take and give buttons.
        int[] amounts = { 100, 1000, 10000 };
        foreach (int amt in amounts)
        {
            // Each put button carries the condition that your wallet holds at least that amount.
            if (Ui.Button(new Rect(bx, y, 58 * s, 32 * s), "+" + K(amt), Wallets.Mine >= amt, false, Mathf.RoundToInt(14 * s)))
            {
                Wallets.MoveToCrew(amt);
                Say($"Put ${amt:N0} in the shared account.");
            }

            bx += 62 * s;
        }
        bx += 16 * s;
        Ui.Text(new Rect(bx, y, 60 * s, 34 * s), "Take", Mathf.RoundToInt(15 * s), Color.white, TextAnchor.MiddleLeft, true, true);
        bx += 52 * s;
        foreach (int amt in amounts)
        {
            if (Ui.Button(new Rect(bx, y, 58 * s, 32 * s), "-" + K(amt), Wallets.CanTake && Wallets.Crew >= amt, false, Mathf.RoundToInt(14 * s)))
            {
                // Taking reuses MoveToCrew with a negative amount, the same call Dev.Put makes.
                Wallets.MoveToCrew(-amt);
                Say($"Took ${amt:N0} from the shared account.");
            }

            bx += 62 * s;
        }

        y += 42 * s;
        // What the crew's own business earns. Only the host decides how it's split.
        Ui.Text(new Rect(rect.x + 36 * s, y, 200 * s, 34 * s), "Business income to shared", Mathf.RoundToInt(15 * s), Color.white, TextAnchor.MiddleLeft, true, true);
        if (host)
        {
            float cx = rect.x + 270 * s;
            foreach (int c in new[] { 0, 25, 50, 75, 100 })
            {
                // The fourth argument is true only for the button equal to the current CrewCut.
                if (Ui.Button(new Rect(cx, y, 58 * s, 32 * s), $"{c}%", true, Wallets.CrewCut == c, Mathf.RoundToInt(14 * s)))
                    Wallets.SetCut(c);
                cx += 62 * s;
            }
        }
        else
        {
            Ui.Text(new Rect(rect.x + 270 * s, y, 200 * s, 34 * s), $"{Wallets.CrewCut}% (the host picks)", Mathf.RoundToInt(15 * s), gold, TextAnchor.MiddleLeft, true, true);
        }

        y += 42 * s;
        // Whose balance purchases come out of.
        Ui.Text(new Rect(rect.x + 36 * s, y, 200 * s, 34 * s), "Pay for things with", Mathf.RoundToInt(15 * s), Color.white, TextAnchor.MiddleLeft, true, true);
        // The two buttons act as a pair: each sets PayShared one way and carries the matching
        // current state.
        if (Ui.Button(new Rect(rect.x + 270 * s, y, 120 * s, 32 * s), "My wallet", true, !Wallets.PayShared, Mathf.RoundToInt(14 * s)))
            Wallets.PayShared = false;
        if (Ui.Button(new Rect(rect.x + 396 * s, y, 120 * s, 32 * s), "Shared", true, Wallets.PayShared, Mathf.RoundToInt(14 * s)))
            Wallets.PayShared = true;

        y += 42 * s;
        // Guests get no toggle here, but y still advances below, so the rows keep the same
        // position for everyone.
        if (host)
        {
            if (Ui.Button(new Rect(rect.x + 36 * s, y, w - 72 * s, 32 * s), Wallets.AnyoneTakes ? "Crewmates can take from the shared account: YES" : "Crewmates can take from the shared account: NO (only you)", true, false, Mathf.RoundToInt(14 * s)))
                Wallets.AnyoneTakes = !Wallets.AnyoneTakes;
        }

        y += 46 * s;
        // Solo adds a 62-unit note, matching the 62 added to the height.
        if (!coop)
        {
            Ui.Text(new Rect(rect.x + 30 * s, y, w - 60 * s, 60 * s),
                "You're playing solo, so the whole bank is yours. In co-op, everyone gets their own wallet here.",
                Mathf.RoundToInt(17 * s), new Color(1f, 1f, 1f, 0.85f), TextAnchor.MiddleCenter, true, true);
            y += 62 * s;
        }

        foreach (var (id, name) in players)
        {
            // Players with no ledger entry keep v at 0 and show $0.
            Wallets.Ledger.TryGetValue(id, out float v);
            bool self = id == me;
            var row = new Rect(rect.x + 24 * s, y, w - 48 * s, 46 * s);
            Ui.Fill(row, self ? new Color(0.15f, 0.3f, 0.45f, 0.8f) : new Color(1, 1, 1, 0.06f));
            Ui.Text(new Rect(row.x + 12 * s, row.y, 220 * s, 46 * s), name + (self ? " (you)" : ""), Mathf.RoundToInt(18 * s), Color.white, TextAnchor.MiddleLeft, true, true);
            Ui.Text(new Rect(row.x + 200 * s, row.y, 130 * s, 46 * s), M(v), Mathf.RoundToInt(18 * s), v < 0 ? new Color(1f, 0.5f, 0.5f) : new Color(0.6f, 1f, 0.6f), TextAnchor.MiddleRight, true, true);
            // In co-op, money can be given to anyone but yourself.
            if (!self && coop)
            {
                float bx2 = row.x + 360 * s;
                foreach (int amt in amounts)
                {
                    // Giving is offered for every other player once in co-op, with the same
                    // wallet-covers-amount condition as putting in.
                    if (Ui.Button(new Rect(bx2, row.y + 7 * s, 58 * s, 32 * s), "+" + K(amt), Wallets.Mine >= amt, false, Mathf.RoundToInt(14 * s)))
                    {
                        Wallets.Give(id, amt);
                        Say($"Gave {name} ${amt:N0}.");
                    }

                    bx2 += 62 * s;
                }
            }

            y += 54 * s;
        }

        // The last message from Say stays visible for 5 seconds.
        if (_msg != null && Time.unscaledTime - _msgAt < 5)
            Ui.Text(new Rect(rect.x, y, w, 28 * s), _msg, Mathf.RoundToInt(16 * s), new Color(0.6f, 1f, 0.6f), TextAnchor.MiddleCenter, true, true);

        // The footer text and the Close button are placed from the bottom of the panel, not from
        // y, so they stay fixed however many rows there are.
        Ui.Text(new Rect(rect.x + 24 * s, rect.yMax - 104 * s, w - 48 * s, 44 * s),
            "Purchases come out of whichever account you pay with. The business's own income is split between the shared account and everyone's wallets.",
            Mathf.RoundToInt(14 * s), new Color(1f, 1f, 1f, 0.7f), TextAnchor.MiddleCenter, true, true);
        if (Ui.Button(new Rect(rect.x + w * 0.5f - 80 * s, rect.yMax - 54 * s, 160 * s, 40 * s), "Close", true, false, Mathf.RoundToInt(17 * s)))
        {
            _open = false;
            FortifyApi.CloseMenu("sw_panel");
        }
    }

    /// <summary>
    /// Shortens button labels: 100 gives "100", 10000 gives "10k"; integer division makes 1500 give
    /// "1k".
    /// </summary>
    private static string K(int v) => v < 1000 ? v.ToString() : $"{v / 1000}k";

    /// <summary>
    /// Stamps the message with the current unscaled time, which starts its 5-second display.
    /// </summary>
    private static void Say(string m) { _msg = m; _msgAt = Time.unscaledTime; }
}
