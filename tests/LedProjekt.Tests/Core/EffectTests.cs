/*
 * Checks the built-in LED effects by looking each one up by id, ticking it once at a chosen
 * elapsed time into a new buffer and comparing the colours. It also checks the HSV and hex colour
 * helpers. Every expectation is a worked number from brightness scaling, hue rotation or palette
 * blending, so changing an effect's speed or period constants moves these values.
 */
using LedProjekt.Core;
using LedProjekt.Core.Effects;

namespace LedProjekt.Tests.Core;

public class EffectTests
{
    /// <summary>
    /// Runs one frame into a new buffer, so each result reflects only that tick. The null-forgiving
    /// lookup means an unknown id fails with a NullReferenceException rather than passing quietly.
    /// </summary>
    private static RgbColor[] Tick(string id, double seconds, EffectContext ctx, int leds = 3)
    {
        var buffer = new RgbColor[leds];
        EffectRegistry.Find(id)!.Tick(leds, TimeSpan.FromSeconds(seconds), buffer, ctx);
        return buffer;
    }

    private static RgbColor C(byte r, byte g, byte b) => new(r, g, b);

    [Fact]
    public void Registry_FindIgnoresCaseAndRejectsUnknown()
    {
        // Lookup ignores case, so "Rainbow" finds the lower-case id. Unknown and empty ids give
        // null rather than throwing.
        Assert.IsType<RainbowEffect>(EffectRegistry.Find("Rainbow"));
        Assert.Null(EffectRegistry.Find("strobe"));
        Assert.Null(EffectRegistry.Find(""));
    }

    [Fact]
    public void Static_PaintsBaseColorScaledByBrightness()
    {
        // 200/100/50 at brightness 0.5 gives 100/50/25; the elapsed 7 s must not matter for a
        // static colour.
        var ctx = EffectContext.Default with { BaseColor = C(200, 100, 50), Brightness = 0.5 };
        Assert.All(Tick("static", 7, ctx), c => Assert.Equal(C(100, 50, 25), c));
    }

    [Fact]
    public void Breathing_DarkAtStartFullAtHalfPeriod()
    {
        Assert.Equal(RgbColor.Black, Tick("breathing", 0, EffectContext.Default)[0]);
        // At speed 1 a full cycle is 2.5 s, so 1.25 s is the peak.
        Assert.Equal(RgbColor.White, Tick("breathing", 1.25, EffectContext.Default)[2]);
        // Speed 0 falls back to 1x instead of dividing by zero.
        Assert.Equal(RgbColor.White, Tick("breathing", 1.25, EffectContext.Default with { Speed = 0 })[1]);
        // Speed 2 halves the period: 1.25 s is a full cycle, dark again.
        Assert.Equal(RgbColor.Black, Tick("breathing", 1.25, EffectContext.Default with { Speed = 2 })[1]);
    }

    [Fact]
    public void Rainbow_SpreadsWheelOverStripAndRotates()
    {
        // Three LEDs spread the wheel to 0°, 120° and 240°, so at time zero they are pure red,
        // green and blue.
        Assert.Equal([C(255, 0, 0), C(0, 255, 0), C(0, 0, 255)], Tick("rainbow", 0, EffectContext.Default));
        // 5 s at 36°/s turns the wheel by 180°.
        Assert.Equal([C(0, 255, 255), C(255, 0, 255), C(255, 255, 0)], Tick("rainbow", 5, EffectContext.Default));
    }

    [Fact]
    public void Spectrum_WrapsHueAndPaintsAllLeds()
    {
        // 10 s of an 8 s cycle is 450°, shown as 90°.
        Assert.All(Tick("spectrum", 10, EffectContext.Default), c => Assert.Equal(C(128, 255, 0), c));
    }

    /// <summary>
    /// Every LED gets the same blended colour; 25 % of the way from green to blue gives 255 × 0.75
    /// ≈ 191 green and 64 blue.
    /// </summary>
    [Fact]
    public void ColorCycle_BlendsNeighbouringPaletteEntries()
    {
        // 29 s = 7.25 steps, wraps to green -> blue at 25 %.
        Assert.All(Tick("colorcycle", 29, EffectContext.Default), c => Assert.Equal(C(0, 191, 64), c));
    }

    /// <summary>
    /// Temperatures map onto the hue wheel: 57.5 °C lands on 90°, giving (128, 255, 0), and
    /// readings past the hot end clamp to red.
    /// </summary>
    [Theory]
    [InlineData(57.5, 128, 255, 0)]
    [InlineData(null, 23, 255, 0)]   // no reading: 50 °C
    [InlineData(120.0, 255, 0, 0)]   // clamped to hot
    public void ReactiveTemp_MapsTemperatureToHue(double? tempC, byte r, byte g, byte b)
    {
        var ctx = EffectContext.Default with { TempC = tempC };
        Assert.All(Tick("reactive-temp", 0, ctx), c => Assert.Equal(C(r, g, b), c));
    }

    /// <summary>
    /// -30° wraps to 330°, where red is full, green zero and blue half of 255, rounded to 128.
    /// </summary>
    [Fact]
    public void HsvToRgb_WrapsNegativeHue()
        => Assert.Equal(C(255, 0, 128), ColorMath.HsvToRgb(-30, 1, 1));

    [Fact]
    public void RgbColor_HexRoundTrip()
    {
        Assert.Equal(C(255, 128, 0), RgbColor.FromHex("#FF8000"));
        // The leading # is optional; ab, cd and ef parse to 171, 205 and 239.
        Assert.Equal(C(171, 205, 239), RgbColor.FromHex("abcdef"));
        // ToHex writes upper-case, zero-padded two-digit pairs.
        Assert.Equal("#0A0B0C", C(10, 11, 12).ToHex());
    }

    /// <summary>
    /// A doubled # and non-hex digits both throw ArgumentException instead of yielding a colour.
    /// </summary>
    [Theory]
    [InlineData("##FF8000")]
    [InlineData("GG8000")]
    public void RgbColor_FromHexRejectsBadInput(string hex)
        => Assert.Throws<ArgumentException>(() => RgbColor.FromHex(hex));
}
