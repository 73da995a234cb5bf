using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace PhotometryExport.Tests
{
    /// <summary>
    ///     Small photometry texts for the tests.
    /// </summary>
    internal static class Photometries
    {
        /// <summary>
        ///     An EULUMDAT photometry with symmetry 4: C planes 0, 90, 180, 270 (Dc given as dc), gamma 0, 45, 90,
        ///     C0 300 200 50 and C90 280 180 40 cd/klm, one lamp set of the given count (1000 lm, 10 W).
        /// </summary>
        public static string Ldt(int lamps = 1, string dc = "90")
        {
            // In EULUMDAT line order: index 4 is Dc, 12 to 16 are the case and LEO sizes in mm, 25
            // to 31 are one lamp set.
            var lines = new List<string>
            {
                "Maker", "1", "4", "4", dc, "3", "45", "Report 1", "Luminaire X", "LX-1", "x.ldt", "2026-01-01",
                "100", "50", "20", "80", "40", "10", "10", "10", "10", "60", "80", "1", "0",
                "1", lamps.ToString(), "LED", "1000", "3000K", "80", "10"
            };
            // The ten direct ratios.
            lines.AddRange(Enumerable.Repeat("0.5", 10));
            // Four C planes, then three gamma angles, then intensities for C0 and C90 only;
            // symmetry 4 stores just these two planes.
            lines.AddRange(new[] { "0", "90", "180", "270", "0", "45", "90", "300", "200", "50", "280", "180", "40" });
            // Every line, the last too, ends in CRLF.
            return string.Join("\r\n", lines) + "\r\n";
        }

        /// <summary>
        ///     An IES LM-63-2002 photometry: 1 lamp of the given lumens, vertical and horizontal angles 0, 45, 90,
        ///     candelas 300 200 50 / 290 190 45 / 280 180 40; the 13 values laid out by valuesLayout.
        /// </summary>
        public static string Ies(string lumens = "1000", string valuesLayout = "1 {0} 1 3 3 1 2 0.1 0.2 0.05\r\n1 1 10", string tilt = "TILT=NONE")
        {
            return "IESNA:LM-63-2002\r\n[TEST] T-1\r\n[TESTLAB] Lab\r\n[DATE] 01-JAN-2026\r\n[MANUFAC] Maker\r\n" +
                   "[LUMCAT] L-1\r\n[LUMINAIRE] Lum\r\n[LAMPCAT] LED-1\r\n[LAMP] LED 1000lm\r\n" + tilt + "\r\n" +
                   string.Format(valuesLayout, lumens) + "\r\n0 45 90\r\n0 45 90\r\n300 200 50\r\n290 190 45\r\n280 180 40\r\n";
        }
    
        /// <summary>
        ///     Reads an IES text as an IES reader does: the header lines before TILT, the 13 values, the vertical and
        ///     horizontal angles and the candelas [horizontal][vertical].
        /// </summary>
        public static IesFile Read(string[] lines)
        {
            // Without a TILT line this is -1: the header is empty and every line is read as
            // values.
            var tilt = Array.FindIndex(lines, l => l.StartsWith("TILT="));
            var v = string.Join(" ", lines.Skip(tilt + 1)).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            // Value 3 is the count of vertical angles and value 4 the count of horizontal angles.
            int nv = (int)v[3], nh = (int)v[4];
            // For the sample, 13 + 3 + 3 + 3 x 3 = 28 numbers; any other count fails the test.
            Assert.Equal(13 + nv + nh + nv * nh, v.Length);
            return new IesFile
            {
                Header = lines.Take(tilt).ToArray(), Values = v.Take(13).ToArray(), Vertical = v.Skip(13).Take(nv).ToArray(),
                Horizontal = v.Skip(13 + nv).Take(nh).ToArray(),
                Candelas = Enumerable.Range(0, nh).Select(h => v.Skip(13 + nv + nh + h * nv).Take(nv).ToArray()).ToArray()
            };
        }

        internal class IesFile
        {
            public string[] Header;
            public double[] Values, Vertical, Horizontal;
            public double[][] Candelas;
        }
    }
}
