#region

using System.Collections.Generic;

#endregion

namespace Structure
{
    /// <summary>
    ///     A file of the catalog. Files with the same content share one FileContentID.
    /// </summary>
    public class File
    {
        public string FileName { get; set; }
        public int FileContentID { get; set; }
        public byte[] BinaryContent { get; set; }
    }

    /// <summary>
    ///     A text of the catalog in each of its languages (0 is the default language).
    /// </summary>
    public class LanguageDependentInformation
    {
        public Dictionary<int, string> Contents { get; } = new Dictionary<int, string>();

        public string GetContent(int langId)
        {
            string content;
            return Contents.TryGetValue(langId, out content) ? content : null;
        }
    }
}
