// Part of the stand-in for DIAL's ULD library (see UnifiedLuminaireData.cs): reads an IES LM-63 photometry
// (1986, 1991, 1995 and 2002 layouts, TILT=NONE or INCLUDE, values spread over any lines) and writes it as
// EULUMDAT. Only type C photometry is read. The ten direct ratios (DRR) of the EULUMDAT file are written as 0:
// computing utilisation factors is beyond this stand-in.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dial.Dialux.UnifiedLuminaireData
{
    internal class IesPhotometry
    {
        private const double Tolerance = 1e-6;
        private readonly Dictionary<string, string> _keywords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private int _lamps;
        private double _lumensPerLamp, _multiplier, _width, _length, _height, _watts;
        private double[] _vertical, _horizontal;
        private double[][] _candelas; // [horizontal][vertical]

        public static bool IsIes(byte[] data)
        {
            return Lines(data).Any(IsTiltLine);
        }

        /// <summary>
        ///     The photometry as EULUMDAT: an IES text converted, any other bytes as they are.
        /// </summary>
        public static byte[] AsEulumdat(byte[] data)
        {
            return IsIes(data) ? Parse(data).ToEulumdat() : data;
        }

        public static IesPhotometry Parse(byte[] data)
        {
            var lines = Lines(data);
            var tilt = Array.FindIndex(lines, IsTiltLine);
            if (tilt < 0) throw new InvalidDataException("No TILT line: not an IES photometry.");
            var ies = new IesPhotometry();
            foreach (var m in lines.Take(tilt).Select(l => Regex.Match(l, @"^\[(\w+)\]\s*(.*)$")).Where(m => m.Success))
                if (!ies._keywords.ContainsKey(m.Groups[1].Value)) ies._keywords[m.Groups[1].Value] = m.Groups[2].Value.Trim();

            var values = string.Join(" ", lines.Skip(tilt + 1)).Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            var p = 0;
            if (lines[tilt].Trim().Equals("TILT=INCLUDE", StringComparison.OrdinalIgnoreCase))
                p = 2 + 2 * (int)values[1]; // lamp-to-luminaire geometry, pair count, angles and factors
            if (values.Length < p + 13) throw new InvalidDataException("The IES photometry lacks its 13 values.");
            ies._lamps = (int)values[p];
            ies._lumensPerLamp = values[p + 1];
            ies._multiplier = values[p + 2];
            int nv = (int)values[p + 3], nh = (int)values[p + 4];
            if ((int)values[p + 5] != 1) throw new NotSupportedException("Only type C photometry is read.");
            var toMm = (int)values[p + 6] == 1 ? 304.8 : 1000;
            ies._width = values[p + 7] * toMm;
            ies._length = values[p + 8] * toMm;
            ies._height = values[p + 9] * toMm;
            ies._watts = values[p + 12];
            p += 13;
            if (nv < 1 || nh < 1 || values.Length < p + nv + nh + nv * nh)
                throw new InvalidDataException("The IES photometry lacks angles or candela values.");
            ies._vertical = values.Skip(p).Take(nv).ToArray();
            ies._horizontal = values.Skip(p + nv).Take(nh).ToArray();
            ies._candelas = Enumerable.Range(0, nh).Select(h => values.Skip(p + nv + nh + h * nv).Take(nv).ToArray()).ToArray();
            return ies;
        }

        public byte[] ToEulumdat()
        {
            var h = _horizontal;
            var step = Step(h);
            int isym;
            double[] cPlanes;
            double[][] stored;
            if (h.Length == 1)
            {
                isym = 1;
                cPlanes = new[] { 0.0 };
                stored = _candelas;
            }
            else if (h[0] == 0 && h[h.Length - 1] >= 270)
            {
                isym = 0;
                var n = Math.Abs(h[h.Length - 1] - 360) < Tolerance ? h.Length - 1 : h.Length; // C360 is C0
                cPlanes = h.Take(n).ToArray();
                stored = _candelas.Take(n).ToArray();
            }
            else
            {
                var range = h[h.Length - 1] - h[0];
                isym = h[0] == 0 && range == 90 ? 4 : h[0] == 0 && range == 180 ? 2 : h[0] == 90 && range == 180 ? 3 : -1;
                if (isym < 0 || step <= 0 || Math.Abs(360 / step - Math.Round(360 / step)) > Tolerance)
                    throw new NotSupportedException("Horizontal angles " + h[0] + " to " + h[h.Length - 1] + " are not read.");
                cPlanes = Enumerable.Range(0, (int)Math.Round(360 / step)).Select(i => i * step).ToArray();
                // EULUMDAT keeps C270 to C90 for that symmetry: C planes descending from H270 in IES terms
                stored = isym == 3 ? _candelas.Reverse().ToArray() : _candelas;
            }

            var flux = LuminousFlux();
            var absolute = _lumensPerLamp < 0;
            var lampFlux = absolute ? Math.Round(flux.Item1) : _lamps * _lumensPerLamp;
            if (lampFlux <= 0) throw new InvalidDataException("The IES photometry has no lamp flux.");
            var round = _width < 0 || _length < 0;
            var length = round ? Math.Max(Math.Abs(_width), Math.Abs(_length)) : _length;
            var width = round ? 0 : _width;

            var lines = new List<string>
            {
                Keyword("MANUFAC"), isym == 1 ? "1" : "3", isym.ToString(), cPlanes.Length.ToString(),
                F(step), _vertical.Length.ToString(), F(Step(_vertical)), Keyword("TEST"),
                Keyword("LUMINAIRE"), Keyword("LUMCAT"), string.Empty, Keyword("ISSUEDATE", "DATE"),
                F(length), F(width), F(_height), F(length), F(width), F(_height), F(_height), F(_height), F(_height),
                F(flux.Item1 > 0 ? 100 * flux.Item2 / flux.Item1 : 0), F(100 * flux.Item1 / lampFlux), "1", "0",
                "1", absolute ? "-1" : _lamps.ToString(), Keyword("LAMP", "LAMPCAT"), F(lampFlux), string.Empty, string.Empty, F(_watts)
            };
            lines.AddRange(Enumerable.Repeat("0", 10));
            lines.AddRange(cPlanes.Select(F));
            lines.AddRange(_vertical.Select(F));
            lines.AddRange(stored.SelectMany(plane => plane.Select(cd => F(cd * _multiplier * 1000 / lampFlux))));
            return Encoding.ASCII.GetBytes(string.Join("\r\n", lines) + "\r\n");
        }

        /// <summary>
        ///     Total and downward luminous flux (lm), by zones of the vertical angles and the mean over the horizontal ones.
        /// </summary>
        private Tuple<double, double> LuminousFlux()
        {
            var v = _vertical;
            var h = _horizontal;
            double total = 0, down = 0;
            for (var j = 0; j < v.Length; j++)
            {
                double mean;
                if (h.Length == 1 || h[h.Length - 1] - h[0] >= 270)
                    mean = _candelas.Average(c => c[j]);
                else
                    mean = Enumerable.Range(0, h.Length).Sum(i =>
                        _candelas[i][j] * (h[Math.Min(i + 1, h.Length - 1)] - h[Math.Max(i - 1, 0)]) / 2) / (h[h.Length - 1] - h[0]);
                var lo = Rad(j == 0 ? v[0] : (v[j - 1] + v[j]) / 2);
                var hi = Rad(j == v.Length - 1 ? v[j] : (v[j] + v[j + 1]) / 2);
                var intensity = 2 * Math.PI * mean * _multiplier;
                total += intensity * (Math.Cos(lo) - Math.Cos(hi));
                if (lo < Math.PI / 2) down += intensity * (Math.Cos(lo) - Math.Cos(Math.Min(hi, Math.PI / 2)));
            }
            return Tuple.Create(total, down);
        }

        private string Keyword(params string[] names)
        {
            return names.Select(n => _keywords.TryGetValue(n, out var value) ? value : null).FirstOrDefault(v => v != null) ?? string.Empty;
        }

        private static double Step(double[] angles)
        {
            var step = angles.Length > 1 ? angles[1] - angles[0] : 0;
            return Enumerable.Range(1, Math.Max(angles.Length - 1, 0)).All(i => Math.Abs(angles[i] - angles[i - 1] - step) < Tolerance) ? step : 0;
        }

        private static double Rad(double degrees) => degrees * Math.PI / 180;

        private static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        private static bool IsTiltLine(string line) => line.TrimStart().StartsWith("TILT", StringComparison.OrdinalIgnoreCase);

        private static string[] Lines(byte[] data) =>
            Encoding.ASCII.GetString(data).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    }
}
