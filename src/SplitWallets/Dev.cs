using System.Text;
using BELTEBEX.PrivonorCommon;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppSteamworks;
using MelonLoader;
using UnityEngine;

namespace SplitWallets;

/// <summary>
/// Console helpers for testing Split Wallets: inspect the ledger, pretend to be a guest,
/// set wallets, push test transactions through the bank and change the settings.
/// </summary>
public static class Dev
{
    public static string State() => Wallets.Describe();

    public static string Pretend(bool on)
    {
        Wallets.PretendGuest = on;
        return $"pretend guest {on}";
    }

    /// <summary>The raw bank field and what the accessor returns, or why it couldn't be read.</summary>
    public static string Balance()
    {
        try
        {
            var m = NetworkSingleton<MoneyManager>.Instance;
            // The accessor is the method SwCore patches with a postfix, so showing it beside the
            // raw field shows whether that postfix changed the answer.
            return $"field {m.onlineBalance}, accessor {m.sync___get_value_onlineBalance()}";
        }
        catch (System.Exception e) { return e.Message; }
    }

    public static string SetMine(float amount)
    {
        Wallets.Ledger[Wallets.MyId] = amount;
        return Wallets.Describe();
    }

    /// <summary>Makes an online transaction of this amount through the game's own bank.</summary>
    public static string Deposit(float amount)
    {
        try
        {
            // Goes through the patched CreateOnlineTransaction, so BeforeTx reports it to
            // Wallets.Report like a real transaction. The quantity is 1, so the amount is reported
            // unchanged.
            NetworkSingleton<MoneyManager>.Instance.CreateOnlineTransaction("Test deposit", amount, 1f, "test");
            return $"deposited {amount}";
        }
        catch (System.Exception e) { return e.Message; }
    }

    /// <summary>
    /// Pretends to be a guest for a moment, sets your wallet to the given amount and
    /// reports what the game now answers for its bank.
    /// </summary>
    public static string Probe(float amount)
    {
        // The previous flag is restored afterwards. Balance catches its own exceptions, so the
        // restore always runs. The wallet value set below is kept.
        bool was = Wallets.PretendGuest;
        Wallets.PretendGuest = true;
        Wallets.Ledger[Wallets.MyId] = amount;
        string after = Balance();
        Wallets.PretendGuest = was;
        return $"wallet set to {amount}: {after}";
    }

    /// <summary>
    /// Pretends there's a second player in the session, even when you're playing alone, so the
    /// split logic can be exercised on one machine.
    /// </summary>
    public static string Friend(string id, string name, float amount)
    {
        // The ledger entry and the name are set here too, so the fake player has a balance and a
        // label.
        Wallets.DevExtra.Add((id, name));
        Wallets.Ledger[id] = amount;
        Wallets.Names[id] = name;
        return Wallets.Describe();
    }

    /// <summary>Sets a fake player's wallet so the panel's per-player view can be checked.</summary>
    public static string Fake(string id, float amount)
    {
        Wallets.Ledger[id] = amount;
        Wallets.Names[id] = "Test Friend";
        return Wallets.Describe();
    }

    private static string Tx(string name, float amount)
    {
        try
        {
            // The quantity is 1, so BeforeTx reports exactly this amount under this name.
            NetworkSingleton<MoneyManager>.Instance.CreateOnlineTransaction(name, amount, 1f, "test");
            return $"{name} {amount} | {Wallets.Describe()}";
        }
        catch (System.Exception e) { return e.Message; }
    }

    /// <summary>Lands an income through the game's own bank, so the percentage split can be checked.</summary>
    public static string Income(float amount) => Tx("Laundering test", amount);

    /// <summary>Takes money out through the game's own bank, as a test purchase.</summary>
    public static string Spend(float amount) => Tx("Test purchase", -amount);

    public static string Put(float amount)
    {
        // The amount goes straight to Wallets.MoveToCrew. The panel passes positive amounts to put
        // money in and negative ones to take it out.
        Wallets.MoveToCrew(amount);
        return $"requested {amount}";
    }

    public static string Cut(int c)
    {
        Wallets.SetCut(c);
        return Wallets.Describe();
    }

    public static string Shared(bool on)
    {
        Wallets.PayShared = on;
        return Wallets.Describe();
    }

    public static string Takers(bool on)
    {
        Wallets.AnyoneTakes = on;
        return Wallets.Describe();
    }

    public static string Open()
    {
        SwCore.DevOpen();
        return "panel open";
    }

    public static string Test()
    {
        // Only the starting state is reported. No test steps run here.
        var sb = new StringBuilder();
        sb.AppendLine("start: " + Wallets.Describe());
        return sb.ToString();
    }
}
