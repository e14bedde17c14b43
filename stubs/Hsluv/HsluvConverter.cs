// Replacement for Hsluv, written for Final Days from the game's calls: a working conversion between
// sRGB and HSLuv (hue 0..360, saturation 0..100, lightness 0..100), built on CIE XYZ, CIELUV and LCh(uv)
// with the D65 white point, where saturation is the chroma as a share of the largest chroma the sRGB
// gamut allows at that lightness and hue. RGB components are 0..1.

using System;
using System.Collections.Generic;

namespace Hsluv
{
    public static class HsluvConverter
    {
        // Linear sRGB from XYZ (D65), one row per output channel.
        private static readonly double[][] XyzToRgb =
        {
            new[] { 3.240969941904521, -1.537383177570093, -0.498610760293 },
            new[] { -0.96924363628087, 1.87596750150772, 0.041555057407175 },
            new[] { 0.055630079696993, -0.20397695888897, 1.056971514242878 },
        };

        // XYZ (D65) from linear sRGB.
        private static readonly double[][] RgbToXyz =
        {
            new[] { 0.41239079926595, 0.35758433938387, 0.18048078840183 },
            new[] { 0.21263900587151, 0.71516867876775, 0.072192315360733 },
            new[] { 0.019330818715591, 0.11919477979462, 0.95053215224966 },
        };

        // u' and v' chromaticity of the D65 white point.
        private const double WhiteU = 0.19783000664283;
        private const double WhiteV = 0.46831999493879;

        // CIE constants: (29/3)^3 and (6/29)^3.
        private const double Kappa = 903.2962962962963;
        private const double Epsilon = 0.0088564516790356308;

        private const double LightnessMax = 99.9999999;
        private const double LightnessMin = 0.00000001;

        public static IList<double> HsluvToRgb(IList<double> tuple)
        {
            return LchToRgb(HsluvToLch(tuple[0], tuple[1], tuple[2]));
        }

        public static IList<double> RgbToHsluv(IList<double> tuple)
        {
            double[] lch = RgbToLch(tuple[0], tuple[1], tuple[2]);
            return LchToHsluv(lch[0], lch[1], lch[2]);
        }

        #region HSLuv <-> LCh

        private static double[] HsluvToLch(double hue, double saturation, double lightness)
        {
            if (lightness > LightnessMax)
            {
                return new[] { 100d, 0d, hue };
            }
            if (lightness < LightnessMin)
            {
                return new[] { 0d, 0d, hue };
            }

            double chroma = MaxChroma(lightness, hue) / 100 * saturation;
            return new[] { lightness, chroma, hue };
        }

        private static double[] LchToHsluv(double lightness, double chroma, double hue)
        {
            if (lightness > LightnessMax)
            {
                return new[] { hue, 0d, 100d };
            }
            if (lightness < LightnessMin)
            {
                return new[] { hue, 0d, 0d };
            }

            double saturation = chroma / MaxChroma(lightness, hue) * 100;
            return new[] { hue, saturation, lightness };
        }

        // The largest chroma inside the sRGB gamut for this lightness and hue: the gamut's faces, seen in
        // the (u, v) plane at a fixed lightness, are six straight lines (each channel at 0 and at 1); the
        // ray from the grey axis at this hue leaves the gamut at the nearest of them.
        private static double MaxChroma(double lightness, double hue)
        {
            double radians = hue / 180 * Math.PI;
            double sin = Math.Sin(radians);
            double cos = Math.Cos(radians);
            double shortest = double.MaxValue;

            foreach (var (slope, intercept) in GamutLines(lightness))
            {
                double length = intercept / (sin - slope * cos);
                if (length >= 0 && length < shortest)
                {
                    shortest = length;
                }
            }

            return shortest;
        }

        // The lines v = slope * u + intercept on which one sRGB channel is exactly 0 or exactly 1.
        private static IEnumerable<(double Slope, double Intercept)> GamutLines(double lightness)
        {
            double cube = Math.Pow(lightness + 16, 3) / 1560896;
            double y = cube > Epsilon ? cube : lightness / Kappa;

            foreach (double[] row in XyzToRgb)
            {
                double m1 = row[0], m2 = row[1], m3 = row[2];

                for (int bound = 0; bound <= 1; bound++)
                {
                    double top1 = (284517 * m1 - 94839 * m3) * y;
                    double top2 = (838422 * m3 + 769860 * m2 + 731718 * m1) * lightness * y - 769860 * bound * lightness;
                    double bottom = (632260 * m3 - 126452 * m2) * y + 126452 * bound;

                    yield return (top1 / bottom, top2 / bottom);
                }
            }
        }

        #endregion

        #region LCh <-> sRGB

        private static IList<double> LchToRgb(double[] lch)
        {
            double radians = lch[2] / 180 * Math.PI;
            double u = Math.Cos(radians) * lch[1];
            double v = Math.Sin(radians) * lch[1];

            double[] xyz = LuvToXyz(lch[0], u, v);
            var rgb = new double[3];
            for (int i = 0; i < 3; i++)
            {
                rgb[i] = Compand(Dot(XyzToRgb[i], xyz));
            }
            return rgb;
        }

        private static double[] RgbToLch(double r, double g, double b)
        {
            double[] linear = { Linearise(r), Linearise(g), Linearise(b) };
            double[] xyz = { Dot(RgbToXyz[0], linear), Dot(RgbToXyz[1], linear), Dot(RgbToXyz[2], linear) };
            double[] luv = XyzToLuv(xyz);

            double chroma = Math.Sqrt(luv[1] * luv[1] + luv[2] * luv[2]);
            double hue = 0;
            if (chroma >= 0.00000001)
            {
                hue = Math.Atan2(luv[2], luv[1]) * 180 / Math.PI;
                if (hue < 0)
                {
                    hue += 360;
                }
            }
            return new[] { luv[0], chroma, hue };
        }

        private static double[] XyzToLuv(double[] xyz)
        {
            double x = xyz[0], y = xyz[1], z = xyz[2];
            double lightness = YToLightness(y);
            if (lightness == 0)
            {
                return new[] { 0d, 0d, 0d };
            }

            double divider = x + 15 * y + 3 * z;
            double uPrime = 4 * x / divider;
            double vPrime = 9 * y / divider;

            return new[] { lightness, 13 * lightness * (uPrime - WhiteU), 13 * lightness * (vPrime - WhiteV) };
        }

        private static double[] LuvToXyz(double lightness, double u, double v)
        {
            if (lightness == 0)
            {
                return new[] { 0d, 0d, 0d };
            }

            double uPrime = u / (13 * lightness) + WhiteU;
            double vPrime = v / (13 * lightness) + WhiteV;

            double y = LightnessToY(lightness);
            double x = 9 * y * uPrime / (4 * vPrime);
            double z = (9 * y - 15 * vPrime * y - vPrime * x) / (3 * vPrime);

            return new[] { x, y, z };
        }

        private static double YToLightness(double y)
        {
            return y <= Epsilon ? y * Kappa : 116 * Math.Cbrt(y) - 16;
        }

        private static double LightnessToY(double lightness)
        {
            return lightness <= 8 ? lightness / Kappa : Math.Pow((lightness + 16) / 116, 3);
        }

        // sRGB transfer function: linear light to the stored component, and back.
        private static double Compand(double c)
        {
            return c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1 / 2.4) - 0.055;
        }

        private static double Linearise(double c)
        {
            return c > 0.04045 ? Math.Pow((c + 0.055) / 1.055, 2.4) : c / 12.92;
        }

        private static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        #endregion
    }
}
