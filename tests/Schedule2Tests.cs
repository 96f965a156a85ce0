/*
 * Checks Res.Open on a plain, a gzipped and a missing resource, and how Sfx creates and fills an
 * audio clip.
 */
using System.IO;
using Schedule2;
using Schedule2.Game;
using Xunit;

public class Schedule2Tests
{
    [Fact]
    public void ResOpensPlainAndGzippedResourcesAndNullForAMissingOne()
    {
        Assert.Equal("plain resource\n", new StreamReader(Res.Open("plain.txt")).ReadToEnd());
        Assert.Equal("packed resource\n", new StreamReader(Res.Open("packed.gz")).ReadToEnd());
        Assert.Null(Res.Open("missing"));
    }

    [Fact]
    public void SfxMakesAClipAndFillsIt()
    {
        var clip = Sfx.Create("beep", 4, 2, 8000, false);
        Assert.Equal((4, 2, 8000), (clip.samples, clip.channels, clip.frequency));
        Assert.True(Sfx.SetData(clip, new[] { 0.5f, -0.5f }, 1));
        var samples = new float[8];
        clip.GetData(samples, 0);
        // Offset 1 in a two-channel clip starts at float 1 × 2 = 2, so the pair fills slots 2 and
        // 3.
        Assert.Equal(new[] { 0, 0, 0.5f, -0.5f, 0, 0, 0, 0 }, samples);
        Assert.False(Sfx.SetData(null, new float[1], 0));
    }
}
