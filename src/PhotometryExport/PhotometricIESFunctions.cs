#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

#endregion

namespace PhotometryExport
{
    /// <summary>
    ///     Reads the values of an IES LM-63 text given as lines: the 13 values after the TILT line (after the tilt
    ///     data for TILT=INCLUDE), the angles and the candela values, however they are spread over the lines.
    /// </summary>
    public class PhotometricIESFunctions
    {
        private const int MultipleUseValues = 13;

        /// <summary>
        ///     Gets the 13 values after the TILT line in the order of PhotometryExporter.MultipleUseLinePos.
        /// </summary>
        /// <returns>true if all 13 were found.</returns>
        public bool GetMultipleUseLine(List<string> lines, out string[] values)
        {
            values = GetValueTokens(lines).Take(MultipleUseValues).Select(t => t.Text).ToArray();
            return values.Length == MultipleUseValues;
        }

        /// <summary>
        ///     Leaves one line where the 13 values stood, the first line that held them; the values that
        ///     followed them on their last line stay, on a line of their own.
        /// </summary>
        public void RemoveMultipleUseLine(ref List<string> lines)
        {
            var tokens = GetValueTokens(lines);
            if (tokens.Count < MultipleUseValues) return;
            var first = tokens[0].Line;
            var last = tokens[MultipleUseValues - 1].Line;
            var rest = tokens.Skip(MultipleUseValues).Where(t => t.Line == last).Select(t => t.Text).ToList();
            lines.RemoveRange(first + 1, last - first);
            if (rest.Count > 0) lines.Insert(first + 1, string.Join(" ", rest));
        }

        /// <summary>
        ///     Lumens per lamp; negative for an absolute photometry.
        /// </summary>
        public double GetLampLumen(List<string> lines)
        {
            return MultipleUseValue(GetValueTokens(lines), PhotometryExporter.MultipleUseLinePos.LumenPerLamp);
        }

        public int GetNumberOfLamps(List<string> lines)
        {
            return (int)MultipleUseValue(GetValueTokens(lines), PhotometryExporter.MultipleUseLinePos.NrLamps);
        }

        /// <summary>
        ///     Gives for each horizontal angle (key 0, 1, ...) its candela values as text; null when they are
        ///     incomplete or do not begin on a line of their own.
        /// </summary>
        public void CreateDictonairyOfValues(List<string> lines, out Dictionary<int, List<string>> values)
        {
            values = null;
            var tokens = GetValueTokens(lines);
            var start = GetValuesStart(tokens);
            if (start < 0 || tokens[start].Position != 0) return;
            var vertical = (int)MultipleUseValue(tokens, PhotometryExporter.MultipleUseLinePos.NrVertAngles);
            var horizontal = (int)MultipleUseValue(tokens, PhotometryExporter.MultipleUseLinePos.NrHorzAngles);
            if (tokens.Count < start + vertical * horizontal) return;
            values = Enumerable.Range(0, horizontal).ToDictionary(h => h,
                h => tokens.Skip(start + h * vertical).Take(vertical).Select(t => t.Text).ToList());
        }

        /// <summary>
        ///     The index of the line that holds the first candela value; -1 if there is none.
        /// </summary>
        public int GetValuesStartIndex(List<string> lines)
        {
            var tokens = GetValueTokens(lines);
            var start = GetValuesStart(tokens);
            return start < 0 ? -1 : tokens[start].Line;
        }

        private static int GetValuesStart(List<Token> tokens)
        {
            if (tokens.Count < MultipleUseValues) return -1;
            var start = MultipleUseValues + (int)MultipleUseValue(tokens, PhotometryExporter.MultipleUseLinePos.NrVertAngles) +
                        (int)MultipleUseValue(tokens, PhotometryExporter.MultipleUseLinePos.NrHorzAngles);
            return start < tokens.Count ? start : -1;
        }

        private static double MultipleUseValue(List<Token> tokens, PhotometryExporter.MultipleUseLinePos pos)
        {
            if (tokens.Count < MultipleUseValues)
                throw new FormatException("The IES text lacks the 13 values after TILT.");
            return double.Parse(tokens[(int)pos].Text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        ///     The values after the TILT line, without the tilt data of TILT=INCLUDE.
        /// </summary>
        private static List<Token> GetValueTokens(List<string> lines)
        {
            var tokens = new List<Token>();
            var tilt = lines.FindIndex(l => l.TrimStart().StartsWith("TILT", StringComparison.OrdinalIgnoreCase));
            if (tilt < 0) return tokens;
            for (var i = tilt + 1; i < lines.Count; i++)
            {
                var words = lines[i].Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                tokens.AddRange(words.Select((w, k) => new Token { Line = i, Position = k, Text = w }));
            }
            if (string.Compare(lines[tilt].Trim(), "TILT=INCLUDE", StringComparison.OrdinalIgnoreCase) != 0 || tokens.Count < 2)
                return tokens;
            // lamp-to-luminaire geometry, the number of angle and factor pairs, the angles, the factors
            return tokens.Skip(2 + 2 * int.Parse(tokens[1].Text, CultureInfo.InvariantCulture)).ToList();
        }

        private class Token
        {
            public int Line;
            public int Position;
            public string Text;
        }
    }
}
