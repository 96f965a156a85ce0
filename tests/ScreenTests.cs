/*
 * Checks what OnGUI draws, as recorded in GUI.Drawn: the wallet display, the wallets panel with
 * its keys, buttons and cursor, and the dev console helpers. One test runs the built program as
 * its own process so that a preferences file is in place before it starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SplitWallets;
using UnityEngine;
using Xunit;
using static Play;

/// <summary>The wallet display, the wallets panel and the console helpers, as OnGUI draws them.</summary>
public class ScreenTests
{
    static bool Hud() => GUI.Drawn.Any(d => d.text.StartsWith("Your wallet"));

    [Fact]
    public void TheWalletDisplayShowsInCoopAndMarksTheAccountThatPays()
    {
        Coop();
        Do("wait 1");
        // The star marks the account a purchase is paid from, which is the wallet by default.
        Assert.True(Shows("Your wallet  $1,000  *") && Shows("Shared  $0"));
        Do("dev Shared true", "wait 0.1");
        Assert.True(Shows("Your wallet  $1,000") && Shows("Shared  $0  *"));
        Do("key F7");
        // The display is hidden while the panel is open.
        Assert.False(Hud());
        Do("key F7");
        // Hud is a shared static setting, so it is turned back on before moving on.
        SwCore.Hud.Value = false;
        Do("wait 0.1");
        Assert.False(Hud());
        SwCore.Hud.Value = true;
        Start("--bank", "1000");
        Do("wait 0.1");
        Assert.False(Hud());
    }

    [Fact]
    public void ThePanelKeyEscapeAndCloseOpenAndCloseThePanelAndTheCursor()
    {
        Start("--bank", "1000");
        Do("key F7");
        Assert.True(Shows("SPLIT WALLETS"));
        Assert.True(Shows("You're playing solo, so the whole bank is yours. In co-op, everyone gets their own wallet here."));
        // Opening the panel frees and shows the cursor; closing it locks and hides the cursor
        // again.
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        Do("key F7");
        Assert.False(Shows("SPLIT WALLETS"));
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        Do("key F7", "key Escape");
        Assert.False(Shows("SPLIT WALLETS"));
        Do("key F7");
        Click("Close");
        Do("wait 0.1");
        Assert.False(Shows("SPLIT WALLETS"));
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    /// <summary>The start in a folder whose preferences file names this PanelKey; what it printed.</summary>
    static string StartWithKey(string key, string input)
    {
        // The preferences stub reads UserData/MelonPreferences.cfg relative to the working folder
        // and keeps its categories in statics. A fresh process in a new folder is therefore the
        // way to start with a chosen PanelKey.
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "UserData"));
        // One section and one quoted key line, the shape the stub's reader accepts.
        File.WriteAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"), $"[SplitWallets]\nPanelKey = \"{key}\"\n");
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\"")
            { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        using var p = Process.Start(start);
        p.StandardInput.Write(input);
        // Closing the input ends the commands; ReadToEnd then waits for the program to close its
        // output.
        p.StandardInput.Close();
        return p.StandardOutput.ReadToEnd();
    }

    [Fact]
    public void ThePanelKeyComesFromThePreferencesFileAndFallsBackToF7()
    {
        // The output is split at the echoed F8 command: before it, F7 did nothing, and after it
        // the panel is on screen.
        var run = StartWithKey("F8", "key F7\nscreen\nkey F8\nscreen\n").Split("> key F8");
        Assert.Contains("press F8", run[0]);
        Assert.DoesNotContain("SPLIT WALLETS", run[0]);
        Assert.Contains("SPLIT WALLETS", run[1]);
        Assert.Contains("press F7", StartWithKey("NoSuchKey", ""));
    }

    [Fact]
    public void ThePanelsButtonsFollowTheirRulesAndSendTheirRequests()
    {
        Coop();
        Do("wait 1", "key F7");
        // With Red at 1,000 and nothing shared, putting in 1,000 is allowed, 10,000 is not, and
        // there is nothing to take.
        Assert.Equal((true, false, false), (Button("+1k").enabled, Button("+10k").enabled, Button("-100").enabled));
        Click("+100");
        Do("wait 1");
        Assert.Equal(100, Wallet(Wallets.CrewId));
        Assert.True(Shows("Put $100 in the shared account."));
        Assert.Equal((true, false), (Button("-100").enabled, Button("-1k").enabled));
        // Index 1 is the second +100, the give row for Blue; with 900 left, 1k can't be given.
        Assert.Equal((true, false), (Button("+100", 1).enabled, Button("+1k", 1).enabled));
        Click("+100", 1);
        Do("wait 1");
        Assert.Equal((800, 100), (Wallet("1"), Wallet("2")));
        Assert.True(Shows("Gave Blue $100."));
        Do("wait 5");
        Assert.False(Shows("Gave Blue $100."));
        Click("25%");
        Click("Crewmates can take from the shared account: NO (only you)");
        Assert.Equal((25, true), (Wallets.CrewCut, Wallets.AnyoneTakes));
        As("2");
        Do("wait 0.1");
        Assert.True(Shows("25% (the host picks)"));
        // The guest sees the cut as read-only and gets no permission toggle.
        Assert.DoesNotContain(GUI.Drawn, d => d.text.StartsWith("Crewmates can take"));
        As("1");
        Do("key F7");
    }

    [Fact]
    public void TheConsoleHelpersDoWhatTheySay()
    {
        Start("--bank", "1000");
        Do("wait 1");
        Assert.StartsWith("start: bank $1,000, mine $1,000 (1), shared $0", Do("dev Test"));
        Assert.Equal("field 1000, accessor 1000\n", Do("dev Balance"));
        Assert.Equal("wallet set to 250: field 1000, accessor 250\n", Do("dev Probe 250"));
        // Probe leaves the pretend flag as it found it: off here, and still on at the later check.
        Assert.False(Wallets.PretendGuest);
        Assert.Equal("pretend guest True\n", Do("dev Pretend true"));
        Assert.Contains("guest True", Do("dev State"));
        Do("dev Probe 300");
        Assert.True(Wallets.PretendGuest);
        Do("dev Pretend false");
        Assert.Contains("mine $400 (1)", Do("dev SetMine 400"));
        Assert.Contains("Test Friend $50;", Do("dev Fake 3 50"));
        Assert.Contains("cut 75%", Do("dev Cut 75"));
        Assert.Contains("payShared True", Do("dev Shared true"));
        Assert.Contains("anyoneTakes True", Do("dev Takers true"));
        // Income and Spend move the bank: 1000 + 200 = 1,200, then 1,200 - 50 = 1,150.
        Assert.StartsWith("Laundering test 200 | bank $1,200", Do("dev Income 200"));
        Assert.StartsWith("Test purchase -50 | bank $1,150", Do("dev Spend 50"));
        Assert.Equal("panel open\n", Do("dev Open"));
        Do("wait 0.1");
        Assert.True(Shows("SPLIT WALLETS"));
        Do("key Escape");
    }
}
