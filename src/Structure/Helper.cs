#region

using System.IO;
using System.Linq;

#endregion

namespace Structure
{
    public static class Helper
    {
        private static readonly char[] InvalidFileNameChars =
            Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").Distinct().ToArray();

        /// <summary>
        ///     Makes a name safe as a file name on every platform: invalid characters become '_'.
        /// </summary>
        public static string CreateProperFileName(string name)
        {
            var chars = (name ?? string.Empty).Select(c => InvalidFileNameChars.Contains(c) || c < ' ' ? '_' : c);
            return new string(chars.ToArray()).Trim();
        }

        public static void Bytes2File(byte[] content, string fileName)
        {
            System.IO.File.WriteAllBytes(fileName, content);
        }
    }
}
