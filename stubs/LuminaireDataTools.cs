// Stand-in for DIAL's luminaire data library (Dial.Dialux.LuminaireData.LuminaireDataTools), which can't be
// had here. It reads an EULUMDAT (.ldt) or IES (.ies) photometry, with only the members that PhotometryExport calls.

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Dial.Dialux.UnifiedLuminaireData;

namespace Dial.Dialux.LuminaireData.LuminaireDataTools
{
    /// <summary>
    ///     An EULUMDAT photometry as read by LuminaireFileReader.
    /// </summary>
    public class Eulumdat2Impl
    {
        /// <summary>Lamp counts of the standard lamp sets; a negative count marks an absolute photometry.</summary>
        internal int[] LampCounts { get; set; } = new int[0];

        public bool IsAbsolutePhotometry => LampCounts.Length > 0 && LampCounts[0] < 0;
    }

    public static class LuminaireFileReader
    {
        /// <summary>
        ///     Reads an EULUMDAT or IES text into target; throws InvalidDataException when it is neither.
        /// </summary>
        public static void LoadLuminaireStream(byte[] data, Eulumdat2Impl target)
        {
            var lines = Encoding.ASCII.GetString(IesPhotometry.AsEulumdat(data)).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
                .Select(l => l.Trim()).ToArray();
            if (lines.Length < 26) throw new InvalidDataException("Too few lines for EULUMDAT.");
            var isym = Int(lines, 2);
            var mc = Int(lines, 3);
            var ng = Int(lines, 5);
            if (Int(lines, 1) < 0 || Int(lines, 1) > 3 || isym < 0 || isym > 4 || mc < 1 || ng < 1)
                throw new InvalidDataException("Invalid EULUMDAT type, symmetry or angle counts.");
            foreach (var i in new[] { 4, 6 }.Concat(Enumerable.Range(12, 13))) Number(lines, i);
            var sets = Int(lines, 25);
            if (sets < 1) throw new InvalidDataException("An EULUMDAT photometry needs a lamp set.");
            var counts = Enumerable.Range(0, sets).Select(s => Int(lines, 26 + 6 * s)).ToArray();
            for (var s = 0; s < sets; s++)
            {
                Number(lines, 28 + 6 * s);
                Number(lines, 31 + 6 * s);
            }
            var first = 26 + 6 * sets;
            var planes = isym == 1 ? 1 : isym == 0 ? mc : isym == 4 ? mc / 4 + 1 : mc / 2 + 1;
            var count = 10 + mc + ng + planes * ng;
            for (var i = first; i < first + count; i++) Number(lines, i);
            target.LampCounts = counts;
        }

        private static int Int(string[] lines, int index)
        {
            var value = Number(lines, index);
            if (value != Math.Floor(value)) throw new InvalidDataException("Line " + (index + 1) + " is not a whole number.");
            return (int)value;
        }

        private static double Number(string[] lines, int index)
        {
            double value;
            if (index >= lines.Length ||
                !double.TryParse(lines[index].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new InvalidDataException("Line " + (index + 1) + " of the EULUMDAT photometry is not a number.");
            return value;
        }
    }
}
