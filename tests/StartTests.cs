/*
 * Checks the start-up log Play keeps and the defaults of the SplitWallets preferences: the
 * wallet-as-balance and display switches on, and F7 as the panel key.
 */
using MelonLoader;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheLoaderStartsTheModWithItsSettings()
    {
        var log = Play.StartLog;
        var cat = MelonPreferences.GetCategory("SplitWallets");
        Assert.True(cat.GetEntry<bool>("WalletAsBalance").Value);
        Assert.True(cat.GetEntry<bool>("ShowWallet").Value);
        Assert.Equal("F7", cat.GetEntry<string>("PanelKey").Value);
        Assert.Contains("Split Wallets loaded.", log);
        Assert.Contains("press F7 to see", log);
    }
}
