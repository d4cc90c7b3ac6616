/*
 * Colour helpers that the effects share. Each one works on channel fractions from 0 to 1 and turns
 * them into bytes through ToByte, which clamps and rounds.
 */
namespace LedProjekt.Core.Effects
{
    using global::System;

    /// <summary>
    /// Small colour utilities shared by the effects. HSV → RGB uses the
    /// standard six-segment hex prism formula; <c>Brightness</c> is
    /// multiplied on top via <see cref="Scale"/>.
    /// </summary>
    public static class ColorMath
    {
        public static RgbColor HsvToRgb(double hueDeg, double s, double v)
        {
            // Normalise hue into [0, 360)
            var h = hueDeg % 360.0;
            if (h < 0)
            {
                h += 360.0;
            }

            var sat = Math.Clamp(s, 0.0, 1.0);
            var val = Math.Clamp(v, 0.0, 1.0);
            var c = val * sat;
            var hPrime = h / 60.0;
            // Worked example: hue 120 with s = v = 1 gives c = 1 and hPrime = 2, so x = 0. The
            // hPrime < 3 branch then yields pure green.
            var x = c * (1.0 - Math.Abs((hPrime % 2.0) - 1.0));

            double rf;
            double gf;
            double bf;
            if (hPrime < 1.0)
            {
                rf = c; gf = x; bf = 0.0;
            }
            else if (hPrime < 2.0)
            {
                rf = x; gf = c; bf = 0.0;
            }
            else if (hPrime < 3.0)
            {
                rf = 0.0; gf = c; bf = x;
            }
            else if (hPrime < 4.0)
            {
                rf = 0.0; gf = x; bf = c;
            }
            else if (hPrime < 5.0)
            {
                rf = x; gf = 0.0; bf = c;
            }
            else
            {
                rf = c; gf = 0.0; bf = x;
            }

            // m lifts all three channels so the largest one equals val.
            var m = val - c;
            return new RgbColor(ToByte(rf + m), ToByte(gf + m), ToByte(bf + m));
        }

        public static RgbColor Lerp(RgbColor a, RgbColor b, double t)
        {
            // Clamping t means the result always stays between a and b and never extrapolates past
            // them. With t = 0.5, the channels 255 and 0 blend to 127.5, which rounds to 128.
            var frac = Math.Clamp(t, 0.0, 1.0);
            var r = ToByte((a.R / 255.0 * (1.0 - frac)) + (b.R / 255.0 * frac));
            var g = ToByte((a.G / 255.0 * (1.0 - frac)) + (b.G / 255.0 * frac));
            var bl = ToByte((a.B / 255.0 * (1.0 - frac)) + (b.B / 255.0 * frac));
            return new RgbColor(r, g, bl);
        }

        public static RgbColor Scale(RgbColor color, double brightness)
        {
            var k = Math.Clamp(brightness, 0.0, 1.0);
            var r = ToByte(color.R / 255.0 * k);
            var g = ToByte(color.G / 255.0 * k);
            var b = ToByte(color.B / 255.0 * k);
            return new RgbColor(r, g, b);
        }

        private static byte ToByte(double v)
        {
            // v is expected as a 0..1 fraction. Values at or below 0 become 0, values at or above
            // 1 become 255, and NaN falls through to the rounding cast.
            var scaled = v * 255.0;
            if (scaled <= 0)
            {
                return 0;
            }

            if (scaled >= 255.0)
            {
                return 255;
            }

            return (byte)Math.Round(scaled, MidpointRounding.AwayFromZero);
        }
    }
}
