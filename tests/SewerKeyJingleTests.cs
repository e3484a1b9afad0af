/*
 * When the sewer key chime plays, how its settings are kept in range, and the chime it builds.
 */
using System;
using System.Linq;
using SewerKeyJingle.Core;
using Xunit;

public class SewerKeyJingleTests
{
    [Fact]
    public void ChimePlaysInRangeOncePerRepeat()
    {
        // The pair 600 and 626 differ only in the first argument and sit either side of 625, which
        // is 25 squared; the expected result flips from true to false across that line.
        Assert.True(JingleRules.ShouldPlay(600f, 25f, 15f, 10f, 5f));
        Assert.False(JingleRules.ShouldPlay(626f, 25f, 15f, 10f, 5f));
        // With the fourth argument at 10 and the fifth at 5, a third argument of 15 gives a gap of
        // exactly 5, which plays, while 14.9 gives 4.9, which does not.
        Assert.False(JingleRules.ShouldPlay(600f, 25f, 14.9f, 10f, 5f));
        // A fifth argument of 0.1 still plays at a gap of only 0.5, the same floor that
        // SanitizeRepeatSeconds gives 0.1 below.
        Assert.True(JingleRules.ShouldPlay(600f, 25f, 10.5f, 10f, 0.1f));
    }

    [Fact]
    public void OddClockAndDistanceReadings()
    {
        // A third argument below the fourth (3 against 10) still plays, as does a NaN fourth
        // argument, while a positive infinity there does not.
        Assert.True(JingleRules.ShouldPlay(1f, 25f, 3f, 10f, 5f));
        Assert.True(JingleRules.ShouldPlay(1f, 25f, 3f, float.NaN, 5f));
        Assert.False(JingleRules.ShouldPlay(1f, 25f, 3f, float.PositiveInfinity, 5f));
        // NaN or negative first arguments and a NaN third argument are all expected to stay
        // silent.
        Assert.False(JingleRules.ShouldPlay(float.NaN, 25f, 3f, 0f, 5f));
        Assert.False(JingleRules.ShouldPlay(-1f, 25f, 3f, 0f, 5f));
        Assert.False(JingleRules.ShouldPlay(1f, 25f, float.NaN, 0f, 5f));
        // A NaN second argument still plays at 600, matching SanitizeRadius turning NaN into 25.
        Assert.True(JingleRules.ShouldPlay(600f, float.NaN, 30f, 0f, 5f));
    }

    [Fact]
    public void SettingsAreKeptInRange()
    {
        Assert.Equal(1f, JingleRules.SanitizeRadius(0.2f));
        Assert.Equal(100f, JingleRules.SanitizeRadius(150f));
        Assert.Equal(25f, JingleRules.SanitizeRadius(float.NaN));
        Assert.Equal(0.5f, JingleRules.SanitizeRepeatSeconds(0.1f));
        Assert.Equal(60f, JingleRules.SanitizeRepeatSeconds(90f));
        // Infinity falls back to the default 5, not to the upper bound 60; NaN does the same for
        // radius and volume.
        Assert.Equal(5f, JingleRules.SanitizeRepeatSeconds(float.PositiveInfinity));
        Assert.Equal(0f, JingleRules.SanitizeVolume(-1f));
        Assert.Equal(1f, JingleRules.SanitizeVolume(2f));
        Assert.Equal(0.5f, JingleRules.SanitizeVolume(float.NaN));
        Assert.Equal(0.3f, JingleRules.SanitizeVolume(0.3f));
    }

    [Fact]
    public void ChimeIsNormalisedAndFadesToSilence()
    {
        float[] samples = JingleSynth.Build();
        Assert.Equal(50715, samples.Length);
        // The largest absolute sample must equal Peak to four decimal places.
        Assert.Equal(JingleSynth.Peak, samples.Max(s => Math.Abs(s)), 4);
        Assert.Equal(0f, samples[samples.Length - 1]);
    }
}
