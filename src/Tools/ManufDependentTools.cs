/*
 * Builds export file names for two naming schemes by keeping the directory and extension of a
 * target path and replacing its file name. The Dormetra scheme joins the manufacturer name and
 * article number; the Evrivio scheme joins an eight-character article code with the first lamp's
 * name.
 */
#region

using System.Collections.Generic;
using System.IO;
using System.Linq;
using Structure;

#endregion

namespace PhotometryExport
{
    public class ManufDependentTools
    {
        public string GenerateDormetraFileNameInPath(string targetPath, string artNo, string manuName)
        {
            // The file name in targetPath is discarded; e.g. "C:\out\x.ldt" with artNo "123" and
            // manuName "M" gives "C:\out\M_123.ldt".
            var ext = Path.GetExtension(targetPath);
            var path = Path.GetDirectoryName(targetPath);
            return Path.Combine(path, manuName + "_" + artNo + ext);
        }

        public string GenerateEvrivioFileNameInPath(string targetPath, List<LampData> lamps, string artNo)
        {
            var partArticleNumber = GetEvrivioArticleNumberPart(artNo);
            var partLampName = GetEvrivioLampNamePart(lamps);
            string ext = Path.GetExtension(targetPath);
            string path = Path.GetDirectoryName(targetPath);
            return Path.Combine(path, partArticleNumber + "_" + partLampName + ext);
        }

        private string GetEvrivioLampNamePart(List<LampData> lamps)
        {
            if (lamps == null || lamps.Count <= 0)
            {
                return "";
            }
            // Only the first lamp contributes to the name.
            return lamps[0].Lamp.GetName(0);
        }

        private string GetEvrivioArticleNumberPart(string artName)
        {
            string res = string.Empty;

            if (string.IsNullOrEmpty(artName))
            {
                // Null or empty article numbers become eight zeros, the same width as the trimmed
                // or padded form.
                res = "00000000";
            }
            else
            {
                // Keeps at most the first 8 characters and left-pads shorter codes with zeros,
                // e.g. "12345" becomes "00012345" and "ABCDEFGHIJ" becomes "ABCDEFGH".
                int counter = 0;
                // search 8 symbols
                foreach (char ch in artName)
                {
                    if (counter == 8)
                        break;
                    res += ch;
                    counter++;
                }
                // if length less than 8, need to add zeros to begining
                if (res.Length < 8)
                {
                    string zero = string.Empty;
                    for (int i = res.Length; i <= 7; i++)
                    {
                        zero = zero + "0";
                    }
                    res = zero + res;
                }
            }

            return res;
        }
    }
}
