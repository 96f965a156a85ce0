/*
 * Checks the mod's money rules through Play's console: the bank hooks, how income and purchases
 * land, the shared account, giving, a guest's copy of the host's ledger and the save. Each test
 * starts a game with Start or Coop, acts with Do and As, and reads wallets by player id or
 * Wallets.CrewId. Red (1) starts with $1,000 and Blue (2) with nothing.
 */
using System.IO;
using HarmonyLib;
using Il2CppScheduleOne.Money;
using SplitWallets;
using Xunit;
using static Play;

/// <summary>The bank, the ledger, co-op and the save, each through the program's own frames.</summary>
public class BankTests
{
    const string Crew = Wallets.CrewId;

    [Fact]
    public void TheBankIsHookedOnceAndTheAccessorShowsAGuestTheirWallet()
    {
        Start("--bank", "1000");
        Do("wait 1", "dev Friend 2 Blue 0", "buy Seeds 100", "wait 1");
        // Each method has exactly one prefix or one postfix, so the patches have not been applied
        // twice.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(MoneyManager), "CreateOnlineTransaction")).Prefixes);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(MoneyManager), "sync___get_value_onlineBalance")).Postfixes);
        Assert.Equal(900, Wallet("1"));
        Do("dev SetMine 250", "dev Pretend true");
        // As a pretend guest with a wallet of 250, the field keeps the bank's 900 while the
        // accessor returns 250.
        Assert.Equal("field 900, accessor 250\n", Do("dev Balance"));
        SwCore.GuestBalance.Value = false;
        Assert.Equal("field 900, accessor 900\n", Do("dev Balance"));
        // These settings are static, so they are set back for later tests.
        SwCore.GuestBalance.Value = true;
        Do("dev Pretend false");
    }

    [Fact]
    public void IncomeIsSplitByTheCutOnceSettledAndADepositStaysWithTheDepositor()
    {
        Start("--bank", "1000");
        Do("wait 1", "dev Friend 2 Blue 0", "earn Deal 500", "wait 2");
        Assert.Equal(0, Wallet("2"));
        Do("wait 3");
        // At the default 50% cut, the 500 gives 250 to the shared account and 125 to each player,
        // so Red has 1000 + 125.
        Assert.Equal((250, 1125, 125), (Wallet(Crew), Wallet("1"), Wallet("2")));
        Do("dev Deposit 200", "wait 5");
        // The deposit adds to the depositor alone: 1125 + 200 = 1325.
        Assert.Equal((250, 1325, 125), (Wallet(Crew), Wallet("1"), Wallet("2")));
    }

    [Fact]
    public void APurchaseLandsOnTheBuyerAndPayingWithSharedEmptiesItFirst()
    {
        Start("--bank", "1000");
        Do("wait 1", "dev Friend 2 Blue 0", "dev Put 300", "buy Seeds 100", "wait 1");
        Assert.Equal((300, 600), (Wallet(Crew), Wallet("1")));
        Do("dev Shared true", "buy Tools 400", "wait 1");
        // The 400 takes all 300 shared first and the other 100 from the buyer: 600 - 100 = 500.
        Assert.Equal((0, 500, 0), (Wallet(Crew), Wallet("1"), Wallet("2")));
    }

    [Fact]
    public void TheSharedAccountRefusesWhatIsNotThereAndCrewmatesTakeOnlyWhenAllowed()
    {
        Coop();
        Do("wait 1", "dev Put 5000", "dev Put 500", "wait 1");
        Assert.Contains("Red tried to put $5,000 in the shared account but only has $1,000", Do("dev State"));
        Assert.Equal((500, 500), (Wallet(Crew), Wallet("1")));
        As("2"); Do("dev Put -100");
        As("1"); Do("wait 1");
        Assert.Contains("Blue can't take from the shared account (the host hasn't allowed it)", Do("dev State"));
        Assert.Equal(500, Wallet(Crew));
        Do("dev Takers true");
        As("2"); Do("dev Put -100");
        As("1"); Do("wait 1", "dev Takers false", "dev Put -200", "wait 1");
        // Blue took 100 once allowed, and the host still takes 200 after turning that off: shared
        // is 500 - 100 - 200 and Red is 500 + 200.
        Assert.Equal((200, 700, 100), (Wallet(Crew), Wallet("1"), Wallet("2")));
    }

    [Fact]
    public void GivingMovesMoneyOnlyWhenTheGiverHasIt()
    {
        Coop();
        Do("wait 1");
        Wallets.Give("2", 5000);
        Wallets.Give("2", 300);
        Do("wait 1");
        Assert.Contains("Red tried to give $5,000 but only has $1,000", Do("dev State"));
        // Only the 300 moved: Red has 1000 - 300 and Blue has 300.
        Assert.Equal((700, 300), (Wallet("1"), Wallet("2")));
    }

    [Fact]
    public void AGuestCopiesTheHostsLedgerAndItsPurchaseReachesTheHost()
    {
        Coop("--save", Directory.CreateTempSubdirectory().FullName);
        Do("wait 1", "dev Cut 25");
        Wallets.Give("2", 300);
        Do("wait 2", "save");
        // The guest's own process starts with nothing and reads the lobby.
        As("2");
        Wallets.Reset();
        Do("wait 2");
        var state = Do("dev State");
        Assert.Contains("cut 25%", state);
        Assert.Contains("Red $700; Blue $300;", state);
        Assert.Equal("bought Seeds\n", Do("buy Seeds 100"));
        // The guest's own copy is unchanged by its purchase; the host then takes the 100 off Blue.
        Assert.Equal(300, Wallet("2"));
        As("1");
        Do("wait 1");
        Assert.Equal((700, 200), (Wallet("1"), Wallet("2")));
    }

    [Fact]
    public void TheSaveKeepsTheLedgerAndSettingsAndLeavingClearsThem()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Start("--bank", "1000", "--save", dir);
        Do("wait 1", "dev Cut 25", "dev Takers true", "dev Put 300", "wait 1", "save");
        Assert.True(File.Exists(Path.Combine(dir, "SplitWallets.txt")));
        Do("quit");
        // Quitting clears the ledger and sets the cut and the take permission back to 50% and off.
        Assert.Empty(Wallets.Ledger);
        Assert.Equal((50, false), (Wallets.CrewCut, Wallets.AnyoneTakes));
        var log = Output(() => Do("load", "wait 1"));
        Assert.Single(log.Split('\n'), l => l.EndsWith("2 wallet(s) loaded for this save."));
        Assert.Equal((300, 700), (Wallet(Crew), Wallet("1")));
        Assert.Equal((25, true), (Wallets.CrewCut, Wallets.AnyoneTakes));
    }
}
