/*
 * Exports photometric data of luminaire articles from a database into LDT, IES or raw TM14/LTLI
 * files in a target directory. The article-list export loads each article's data items from
 * ULDEngine and, for every light-emitting object, builds size values and lamp lists with
 * FillValues. It then calls WritePhotometricFile once for each distinct photometry content ID, and
 * that method converts the source file if needed and rewrites header, size and lamp lines through
 * WritePhotometryToLDT or WritePhotometryToIES. The static fields _multiplierFactor, _fileCount
 * and modelInf are set by the export loop right before each write and are read by the converters
 * and the model-size lookup, and all instances share them. Failures are gathered in _errors keyed
 * by file name, and the export returns the number of files written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Dial.Dialux.UnifiedLuminaireData;
using M3dToolboxWrapper;

namespace PhotometryExport
{
    /// <summary>
    /// Instance state is one database accessor, the selected article, the optional file-name
    /// pattern and the error map. Everything that a single write needs beyond its arguments travels
    /// through the static fields declared further down.
    /// </summary>
    public class PhotometryExporter
    {
        private readonly string _dbPath;
        /// <summary>
        /// Keyed by target file name or by a fixed message. AddError keeps only the first exception
        /// per key, while direct Add calls in the export methods throw if the same message key is
        /// added twice without a Clear in between.
        /// </summary>
        private readonly Dictionary<string, Exception> _errors = new Dictionary<string, Exception>();
        private readonly Structure.DBA _databaseAccess;
        /// <summary>
        /// Set only by the pattern overload of ExportPhotometries and never cleared. Any later
        /// export on the same instance, through any overload, keeps naming files from this pattern.
        /// </summary>
        private string _fileNamePattern;
        private Structure.Article _selectedArticle;
        /// <summary>
        /// Updated by AddError on every call, including calls whose key already exists. It can
        /// therefore be null after a failed write, because WritePhotometricFile reports failures
        /// with a null exception.
        /// </summary>
        private Exception _lastException;

        public string DbPath
        {
            get { return _dbPath; }
        }

        public Structure.Article SelectedArticle
        {
            get { return _selectedArticle; }
            private set { _selectedArticle = value; }
        }

        public Dictionary<string, Exception> Errors
        {
            // Returns a copy, so a caller that changes the dictionary does not affect the
            // exporter's own error list.
            get { return new Dictionary<string, Exception>(_errors); }
        }

        public Exception LastException
        {
            get { return _lastException; }
            private set { _lastException = value; }
        }

        /// <summary>
        /// Zero-based line indices into LDT text after it is split on line breaks. The writers
        /// overwrite these lines in place, and NumberLamps (25) is the anchor after which six lines
        /// per lamp set are removed and inserted again.
        /// </summary>
        public enum FixedLdtLines
        {
            ManufName = 0,
            Type = 1,
            Symmetrie = 2,
            NumberCPlanes = 3,
            DistanceCPlanes = 4,
            NumberLumens = 5,
            DistanceLumens = 6,
            ProtocolNo = 7,
            ArtName = 8,
            ArtNo = 9,
            FileName = 10,
            DateOriginator = 11,
            CaseLength = 12,
            CaseWidth = 13,
            CaseHeight = 14,
            LeoLength = 15,
            LeoWidth = 16,
            C0 = 17,
            C90 = 18,
            C180 = 19,
            C270 = 20,
            PercentLowerFlux = 21,
            Effectivity = 22,
            FactorOpticalToUseLumens = 23,
            Tilt = 24,
            NumberLamps = 25
        }

        /// <summary>
        /// Token positions in the 13-value IES line that follows TILT once it has been split on
        /// spaces. Indices 0 to 9 come from the first physical line and 10 to 12 from the second,
        /// matching how WritePhotometryToIES splits and rejoins them.
        /// </summary>
        public enum MultipleUseLinePos
        {
            NrLamps = 0,
            LumenPerLamp = 1,
            Multiplier = 2,
            NrVertAngles = 3,
            NrHorzAngles = 4,
            PhotType = 5,
            UnitsType = 6,
            Width = 7,
            Length = 8,
            Height = 9,
            BallastFactor = 10,
            Reserved = 11,
            Wattage = 12
        }

        /// <summary>
        /// Line offsets used when every value after TILT stands on its own line. They start at 1
        /// because WritePhotometryToIES first steps its base index back by one from the first data
        /// line.
        /// </summary>
        public enum FixedIESLinesAfterTILT
        {
            NrLamps = 1,
            LumenPerLamp = 2,
            Multiplier = 3,
            NrVertAngles = 4,
            NrHorzAngles = 5,
            PhotType = 6,
            UnitsType = 7,
            Width = 8,
            Length = 9,
            Height = 10,
            BallastFactor = 11,
            Reserved = 12,
            Wattage = 13,
            BeginVertAngles = 14
        }

        /// <summary>
        /// Keys of the per-LEO values dictionary that FillValues creates and WritePhotometricFile
        /// reads. CaseShape is not among the initial keys, but FillDiValues always adds it.
        /// </summary>
        private const string TextLeoLength = "leoLength";
        private const string TextLeoWidth = "leoWidth";
        private const string TextCaseLength = "caseLength";
        private const string TextCaseWidth = "caseWidth";
        private const string TextCaseHeight = "caseHeight";
        private const string TextC0 = "c0";
        private const string TextC90 = "c90";
        private const string TextC180 = "c180";
        private const string TextC270 = "c270";
        private const string CaseIsRound = "isRound";
        private const string LeoIsRound = "leoIsRound";
        private const string CaseShape = "caseShape";
        /// <summary>
        /// Scale handed to PhotometricConverter by ConvertToIES. The export loop sets it to flux /
        /// 1000 * noLamps right before a write and resets it to 0 right after, so that one lamp's
        /// factor does not leak into the next file. Example: 2000 lm and 3 lamps give 6.
        /// </summary>
        private static double _multiplierFactor = 0.0;
        /// <summary>
        /// Reset to 0 at the start of each article-list export and incremented once per file
        /// reported as written. It is both the return value and the numeric suffix placed in later
        /// file names.
        /// </summary>
        private static int _fileCount; //Zähler für vergebene Dateinamen


        /// <summary>
        /// Only creates the accessor and does not open it. Every database method opens the
        /// connection on demand and restores its previous state.
        /// </summary>
        public PhotometryExporter(string dbPath)
        {
            _dbPath = dbPath;
            _databaseAccess = new Structure.DBA(dbPath);
        }

        /// <summary>
        ///     Opens the database connection if its not already open.
        /// </summary>
        public void OpenCon()
        {
            // The null check lets OpenCon be called even when no accessor exists, and the state
            // check avoids reopening a connection that is already open.
            if (_databaseAccess != null &&
                _databaseAccess.State != System.Data.ConnectionState.Open)
            {
                _databaseAccess.OpenDBConnection();
            }
        }

        /// <summary>
        ///     Closes the database connection if its not already closed.
        /// </summary>
        public void CloseCon()
        {
            // Paired with OpenCon in the export methods, so the connection is closed once an
            // export finishes or aborts.
            if (_databaseAccess.State == System.Data.ConnectionState.Open)
                _databaseAccess.CloseDBConnection();
        }

        /// <summary>
        ///     Checks whether the database already is up to date.
        /// </summary>
        /// <returns>true if the database is up to date, otherwise false.</returns>
        public bool CheckDbVersion()
        {
            // Remembers whether the caller already had the connection open, so that finally closes
            // it only when this method opened it.
            bool wasOpenedBefore = _databaseAccess.State == System.Data.ConnectionState.Open;

            if (!wasOpenedBefore)
                _databaseAccess.OpenDBConnection();

            try
            {
                // Reads the stored structure version string and compares it with the minimum the
                // accessor requires. Example: stored "2.3" against minimum "2.1" gives CompareTo
                // 1, so the result is true. A missing or unparsable version lands in catch and
                // yields false.
                var dbStructure = _databaseAccess.GetDatabaseStatus("DBStructure", false);
                var currentDbStructureVersion = new Version(dbStructure);
                var minDbStructureVersion = new Version(Structure.DBA.MinRequiredDBStructure);
                return currentDbStructureVersion.CompareTo(minDbStructureVersion) >= 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                // The extra Closed check avoids closing twice if the accessor closed itself while
                // reading the status.
                if (!wasOpenedBefore &&
                    _databaseAccess.State != System.Data.ConnectionState.Closed)
                {
                    _databaseAccess.CloseDBConnection();
                }
            }
        }

        /// <summary>
        ///     Gets the selected Article from the database.
        /// </summary>
        /// <param name="artId">The ID of the Article.</param>
        /// <param name="langId">The ID of the language.</param>
        /// <returns>true if the Article was found, otherwise false.</returns>
        public bool GetSelectedArticle(int artId, int langId)
        {
            // Same open-and-restore pattern as CheckDbVersion, so an article can be fetched with
            // or without an outer OpenCon.
            bool wasOpenedBefore = _databaseAccess.State == System.Data.ConnectionState.Open;

            if (!wasOpenedBefore)
            {
                _databaseAccess.OpenDBConnection();
            }

            try
            {
                // Loads through the file cache. Any exception is swallowed and turns into a null
                // article, so callers learn of failure only through the bool result.
                SelectedArticle = _databaseAccess.GetLuminaireUsingFileCache(artId, langId);
            }
            catch
            {
                SelectedArticle = null;
            }
            finally
            {
                if (!wasOpenedBefore)
                {
                    _databaseAccess.CloseDBConnection();
                }
            }

            // An article without an internal identifier also counts as not found, even though
            // SelectedArticle still holds it.
            return SelectedArticle != null &&
                   !string.IsNullOrEmpty(SelectedArticle.InternalIdentifier);
        }

        /// <summary>
        ///     Gets a file from the database.
        /// </summary>
        /// <param name="fileId">The ID of the file.</param>
        /// <returns>A Structure.File with data.</returns>
        public Structure.File GetFile(int fileId)
        {
            // Unlike GetSelectedArticle there is no catch here: a failing lookup propagates to the
            // caller after finally has restored the connection state.
            bool wasOpenedBefore = _databaseAccess.State == System.Data.ConnectionState.Open;

            if (!wasOpenedBefore)
            {
                _databaseAccess.OpenDBConnection();
            }

            Structure.File file;
            try
            {
                file = _databaseAccess.GetFile(fileId, true, false);
            }
            finally
            {
                if (!wasOpenedBefore)
                {
                    _databaseAccess.CloseDBConnection();
                }
            }

            return file;
        }

        /// <summary>
        ///     Determines the type of the passed file.
        /// </summary>
        /// <param name="f">The file to test.</param>
        /// <returns>The Type of file, a PhotometryType.</returns>
        public static PhotometryType TestPhotometry(Structure.File f)
        {
            // Detection order: a first line starting with IESNA or CIBSE (case-insensitive), then
            // LTLI anywhere in the first line, then an integer from 0 to 4 on the third line (the
            // LDT symmetry field at FixedLdtLines.Symmetrie), and last the three IES keyword tags
            // anywhere in the text. Example: a file whose third line is "1" and whose first line
            // has none of the prefixes is reported as LDT.
            if (f == null) return PhotometryType.NONE;

            var ascii = new ASCIIEncoding();
            var content = ascii.GetString(f.BinaryContent);
            // Carriage returns are dropped before splitting, so CRLF and LF files yield the same
            // line indices.
            var lines = content.Replace("\r", string.Empty).Split(new[] {"\n"}, StringSplitOptions.None);
            if (lines.Length > 0)
            {
                if (lines[0].ToUpper().StartsWith("IESNA")) return PhotometryType.IES;
                if (lines[0].ToUpper().StartsWith("CIBSE")) return PhotometryType.TM14;
                if (lines[0].Contains("LTLI")) return PhotometryType.LTLI;
                int x;
                if (lines.Length > 2 && int.TryParse(lines[2], out x))
                    if (x >= 0 && x <= 4) return PhotometryType.LDT;
                // Covers IES content that lacks the IESNA header line but carries the
                // manufacturer, luminaire and catalog tags.
                if (content.Contains("[MANUFAC]") && content.Contains("[LUMINAIRE]") && content.Contains("[LUMCAT]"))
                    return PhotometryType.IES;
            }
            return PhotometryType.NONE;
        }

        /// <summary>
        ///     Gets the product LDC file.
        /// </summary>
        /// <param name="ldcId">The ID of the LDC file.</param>
        /// <param name="langId">The ID of the language.</param>
        /// <returns>A Structure.File with data.</returns>
        public Structure.File GetProductLdcFile(int ldcId, int langId)
        {
            return GetFile(ldcId);
        }

        /// <summary>
        ///     Gets the description of the product.
        /// </summary>
        /// <param name="artId">The ID of the Article.</param>
        /// <param name="langId">The ID of the language.</param>
        /// <returns>The description of the product.</returns>
        public string GetProductDescription(int artId, int langId)
        {
            // Reloads only when no article is cached or a different ID is asked for, so repeated
            // calls for the same article skip the database.
            if (SelectedArticle == null || SelectedArticle.ID != artId)
            {
                GetSelectedArticle(artId, langId);
            }

            if (SelectedArticle == null)
            {
                return string.Empty;
            }

            // Falls back to language 0 when the requested language has no text. An empty string is
            // returned only when both are empty or the article cannot be loaded.
            string description = SelectedArticle.GetDescription(langId);
            if (string.IsNullOrEmpty(description))
            {
                description = SelectedArticle.GetDescription(0);
            }

            return description;
        }


        public string GetProductDescriptionById(int descId, int langId)
        {
            // Opens the connection if needed and closes it on each of the two return paths by
            // hand, since no finally block is used here.
            bool wasOpenedBefore = _databaseAccess.State == System.Data.ConnectionState.Open;

            if (!wasOpenedBefore)
            {
                _databaseAccess.OpenDBConnection();
            }

            // The description record is read without a language filter; the language is applied
            // afterwards through GetContent, with language 0 as the fallback.
            var descriptionInfo = _databaseAccess.GetLanguageDependentInformation(descId, 0, false);

            if (descriptionInfo == null)
            {
                if (!wasOpenedBefore)
                {
                    _databaseAccess.CloseDBConnection();
                }

                return string.Empty;
            }

            string description = descriptionInfo.GetContent(langId);
            if (string.IsNullOrEmpty(description))
            {
                description = descriptionInfo.GetContent(0);
            }

            if (!wasOpenedBefore)
            {
                _databaseAccess.CloseDBConnection();
            }

            return description;
        }


        /// <summary>
        ///     Sends the selected article to the user's database or to the current project using the ULDEngine.
        /// </summary>
        /// <param name="artId">The ID of the Article.</param>
        /// <param name="langId">The ID of the language.</param>
        /// <param name="toProject">true if it should be send to the current project, otherwise false</param>
        /// <returns>true if the article could be sent, otherwise false.</returns>
        public bool SendSelectedArticleToDialux(int artId, int langId, bool toProject)
        {
            // Loads the article only when the cached one differs. The method returns false only
            // when that load fails, and true after handing the article to ULDEngine.
            if (SelectedArticle == null || SelectedArticle.ID != artId)
                if (!GetSelectedArticle(artId, langId)) return false;
            if (!toProject)
                Structure.ULDEngine.CreateULDAndSendToUserDatabase(SelectedArticle);
            else Structure.ULDEngine.CreateULDAndSendToProject(SelectedArticle);
            return true;
        }

        /// <summary>
        ///     Exports the passed photometries with the IDs to the directory given.
        /// </summary>
        /// <param name="articleIds">The IDs of the Articles to export.</param>
        /// <param name="langId">The ID of the language.</param>
        /// <param name="targetDir">The target directory.</param>
        /// <param name="manufName">The name of the manufacturer to use as the 'Brand' for the LDT file.</param>
        /// <returns>The number of photometric files, that could be exported</returns>
        public int ExportPhotometries(List<int> articleIds, int langId, string targetDir, string manufName)
        {
            // Uses NONE, so every file keeps the format it was stored with, and passes no IES
            // rotation.
            return ExportPhotometries(articleIds, langId, targetDir, manufName, PhotometryType.NONE);
        }

        /// <summary>
        ///     Exports the passed photometries with the IDs to the directory given.
        /// </summary>
        /// <param name="articleIds">The IDs of the Articles to export.</param>
        /// <param name="langId">The ID of the language.</param>
        /// <param name="targetDir">The target directory.</param>
        /// <param name="manufName">The name of the manufacturer to use as the 'Brand' for the LDT file.</param>
        /// <param name="fileType">
        ///     The file type: PhotometryType.IES, PhotometryType.NONE or PhotometryType.LDT. PhotometryType.NONE will export the
        ///     file with the file type it was imported to the database with.
        /// </param>
        /// <returns>The number of photometric files, that could be exported</returns>
        public int ExportPhotometries(List<int> articleIds, int langId, string targetDir,
            string manufName, PhotometryType fileType)
        {
            // Forwards with rotateIES false; the target file type decides the output format.
            return ExportPhotometries(articleIds, langId, targetDir, manufName, fileType, false);
        }

        /// <summary>
        ///     Exports the given articles to photometric files.
        /// </summary>
        /// <param name="articleIds">The IDs of the Articles to export.</param>
        /// <param name="langId">The ID of the language.</param>
        /// <param name="targetDir">The target directory.</param>
        /// <param name="fileNamePattern">The pattern used to create the filenames</param>
        /// <param name="manufName">The name of the manufacturer to use as the 'Brand' for the LDT file</param>
        /// <param name="fileType">
        ///     The file type: PhotometryType.IES, PhotometryType.NONE or PhotometryType.LDT. PhotometryType.NONE will export the
        ///     file with the file type it was imported with.
        /// </param>
        /// <returns>The number of photometric files, that could be exported</returns>
        public int ExportPhotometries(List<int> articleIds, int langId, string targetDir, string fileNamePattern,
            string manufName, PhotometryType fileType)
        {
            // The pattern is stored on the instance before delegating, so it stays in force for
            // later exports as well.
            _fileNamePattern = fileNamePattern;
            return ExportPhotometries(articleIds, langId, targetDir, manufName, fileType, false);
        }

        /// <summary>
        ///     Exports the given articles to photometric files.
        /// </summary>
        /// <param name="articleIds">The IDs of the Articles to export.</param>
        /// <param name="langId">The ID of the language.</param>
        /// <param name="targetDir">The target directory.</param>
        /// <param name="manufName">The name of the manufacturer to use as the 'Brand' for the LDT file</param>
        /// <param name="fileType">
        ///     The file type: PhotometryType.IES, PhotometryType.NONE or PhotometryType.LDT. PhotometryType.NONE will export the
        ///     file with the file type it was imported with.
        /// </param>
        /// <param name="rotateIES">Rotates the width and length of IES in the file if set to true</param>
        /// <returns>The number of photometric files, that could be exported</returns>
        public int ExportPhotometries(List<int> articleIds, int langId, string targetDir, string manufName,
            PhotometryType fileType, bool rotateIES)
        {
            // Errors from a previous run are dropped first. A null ID list is recorded and yields
            // 0 without touching the database.
            _errors.Clear();
            List<Structure.Article> articles = new List<Structure.Article>();

            if (articleIds == null)
            {
                AddError("No Article selected", new ArgumentNullException());
                return 0;
            }

            // One connection is held open while all articles are loaded, rather than opening per
            // article.
            OpenCon();

            foreach (var id in articleIds)
            {
                try
                {
                    // Articles are always loaded with language 0, whatever langId says. The first
                    // failing ID aborts the whole export with 0, after closing the connection.
                    var article = _databaseAccess.GetLuminaireUsingFileCache(id, 0);
                    articles.Add(article);
                }
                catch (Exception e)
                {
                    _errors.Add("Could not get Luminaire from FileCache.", e);
                    CloseCon();
                    return 0;
                }
            }

            CloseCon();

            // Delegates to the article-list export, which clears _errors again; that is harmless,
            // because reaching this line means no error was added.
            return ExportPhotometries(articles, langId, targetDir, manufName, fileType, rotateIES);
        }

        /// <summary>
        ///     Exports the passed photometries with the IDs to the directory given.
        /// </summary>
        /// <param name="articles">The Articles to export.</param>
        /// <param name="langId">The ID of the language.</param>
        /// <param name="targetDir">The target directory.</param>
        /// <param name="manufName">The name of the manufacturer to use as the 'Brand' for the LDT file.</param>
        /// <returns>The number of photometric files, that could be exported</returns>
        public int ExportPhotometries(List<Structure.Article> articles, int langId, string targetDir,
            string manufName)
        {
            return ExportPhotometries(articles, langId, targetDir, manufName, PhotometryType.NONE);
        }

        /// <summary>
        ///     Exports the passed photometries with the IDs to the directory given.
        /// </summary>
        /// <param name="articles">The IDs of the Articles to export.</param>
        /// <param name="langId">The ID of the language.</param>
        /// <param name="targetDir">The target directory.</param>
        /// <param name="manufName">The name of the manufacturer to use as the 'Brand' for the LDT file.</param>
        /// <param name="fileType">
        ///     The file type: PhotometryType.IES, PhotometryType.NONE or PhotometryType.LDT. PhotometryType.NONE
        ///     will export the file with the file type it was imported to the database with.
        /// </param>
        /// <returns>The number of photometric files, that could be exported</returns>
        public int ExportPhotometries(List<Structure.Article> articles, int langId, string targetDir,
            string manufName, PhotometryType fileType)
        {
            return ExportPhotometries(articles, langId, targetDir, manufName, fileType, false);
        }

        /// <summary>
        ///     Exports the passed photometries with the IDs to the directory given.
        /// </summary>
        /// <param name="articles">The IDs of the Articles to export.</param>
        /// <param name="langId">The ID of the language.</param>
        /// <param name="targetDir">The target directory.</param>
        /// <param name="manufName">The name of the manufacturer to use as the 'Brand' for the LDT file.</param>
        /// <param name="fileType">
        ///     The file type: PhotometryType.IES, PhotometryType.NONE or PhotometryType.LDT. PhotometryType.NONE will export the
        ///     file with the file type it was imported with.
        /// </param>
        /// <param name="rotateIES">Rotates the width and length of IES in the file if set to true</param>
        /// <returns>The number of photometric files, that could be exported</returns>
        public int ExportPhotometries(List<Structure.Article> articles, int langId, string targetDir,
            string manufName, PhotometryType fileType, bool rotateIES)
        {
            // Main export. It walks articles, then data items, then light-emitting objects, and
            // writes one file per distinct photometry content of each object, counting the writes
            // in _fileCount.
            _errors.Clear();

            if (articles == null)
            {
                AddError("No Article selected", new ArgumentNullException());
                return 0;
            }
            // A directory that cannot be created ends the export with 0 and a fixed error key,
            // before any database work.
            try
            {
                // Check if the directory exists. Create it directory if it's not existing.
                if (!Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir);
            }
            catch (Exception e)
            {
                _errors.Add("Not able to create target directory.", e);
                return 0;
            }

            // Rotation of IES width and length only makes sense for IES output, so it is switched
            // off for LDT and for NONE.
            if (fileType != PhotometryType.IES)
                rotateIES = false;

            // Kept open across all articles, because FillValues, ULDEngine and the writers may
            // read related data lazily.
            OpenCon();

            _fileCount = 0; //Zähler für die Anzahl der Dateien
            foreach (var art in articles)
            {
                // Mounting types 4 and 64 are treated as wall mounts, which makes FillDiValues
                // swap case height and width.
                var wallMount = false;
                if (art.MountingNode != null && (art.MountingNode.DialuxMountingType == 4 ||
                                                 art.MountingNode.DialuxMountingType == 64))
                    wallMount = true;
                var hasModel3D = false;

                // modelInf is reset per article. An article-level M4D model takes precedence (Type
                // 0); otherwise the first data item that has an M3D geometry supplies the model
                // (Type 1).
                modelInf.Type = -1;
                modelInf.Content = null;

                if (art.M4D != null)
                {
                    hasModel3D = true;
                    modelInf.Type = 0;
                    modelInf.Content = art.M4D.BinaryContent;
                }

                // Cleared per article so that no factor from the previous article reaches
                // ConvertToIES.
                _multiplierFactor = 0;
                int noLamps;
                int x = 0; //Zähler für DICTonary
                // Snapshot used when naming files: with a pattern, the article's first file has no
                // numeric suffix and later ones get "-" plus the running count.
                int fileCountBeforeArticle = _fileCount;

                List<Structure.DataItem> dataItems;
                try
                {
                    // A failure here aborts the entire export and returns 0, regardless of files
                    // already written for earlier articles.
                    dataItems = Structure.ULDEngine.GetDataItems(art);
                }
                catch (Exception e)
                {
                    _errors.Add("Not able to get DataItems", e);
                    CloseCon();
                    return 0;
                }

                foreach (var di in dataItems)
                {
                    //für jeden LDT-Dateieintrag anlegen
                    Dictionary<int, int> dict = new Dictionary<int, int>(); //Anlegen des Dictionary
                    x = 0; //Inititalisieren des Zählers für DICTONary
                    // Once a model has been found it is kept for the rest of the article's data
                    // items, so only the first M3D counts.
                    if (!hasModel3D)
                    {
                        modelInf.Type = -1;
                        modelInf.Content = null;
                        hasModel3D = di.Geo != null && di.Geo.M3D != null;
                        if (hasModel3D)
                        {
                            modelInf.Type = 1;
                            modelInf.Content = di.Geo.M3D.BinaryContent;
                        }
                    }

                    if (di == null || di.LEOList == null) continue;
                    foreach (var leo in di.LEOList)
                    {
                        // True means the writers take LEO sizes from the 3D model instead of the
                        // values computed by FillValues, whenever a model exists.
                        bool useModelLeoSize = !leo.LightEmittingSurface.OverrideModelGeometry;

                        Dictionary<string, double> values;
                        List<Structure.LampData> lamps;
                        List<Structure.LampData> lampsWithLdc;
                        List<Structure.LampData> equipmentsWithLdc;
                        // Builds the size dictionary and three lamp lists for this LEO: lamps
                        // without their own photometry, lamps whose photometry may replace the
                        // LEO's, and equipment with its own photometry.
                        FillValues(di, leo, wallMount, out values, out lamps, out lampsWithLdc,
                            out equipmentsWithLdc, rotateIES);

                        // Without a pattern each LEO gets "identifier-LES ID". With a pattern
                        // every LEO of the article expands to the same base name, so the numeric
                        // suffixes added later are what keep the files apart.
                        string fileNameWithoutExt =
                            string.IsNullOrEmpty(_fileNamePattern)
                                ? Structure.Helper.CreateProperFileName(art.InternalIdentifier + "-" + leo.LightEmittingSurface.ID)
                                : CreateFromFileNamePattern(art);
                        fileNameWithoutExt = GetValidFileName(fileNameWithoutExt);
                        // Example with a pattern: fileCountBeforeArticle 3 and _fileCount 3 give
                        // the bare name; after one write _fileCount is 4 and the next file becomes
                        // "name-4". Without a pattern no suffix is added at this point.
                        String fileNameWithExtNo = string.IsNullOrEmpty(_fileNamePattern) || _fileCount == fileCountBeforeArticle
                            ? fileNameWithoutExt
                            : Structure.Helper.CreateProperFileName(fileNameWithoutExt + "-" + _fileCount);

                        try
                        {
                            // Defaults to one lamp and is replaced by the first lamp's equipment
                            // count when that equipment exists. It feeds both the multiplier and
                            // the IES recalculation.
                            noLamps = 1;
                            // Non-empty lamps: module channels produce one file per lamp,
                            // otherwise the LES photometry is written with the whole lamp list.
                            // Empty lamps: the LES photometry is written, borrowing the first
                            // lampsWithLdc entry for header data.
                            if (lamps.Count != 0)
                            {
                                if (lamps?.Count > 0 && lamps[0] != null && lamps[0].Equip != null)
                                {
                                    noLamps = lamps[0].Equip.NoLamps;
                                }

                                // Module channels only exist when FillLampListsWithModules
                                // expanded a module, and each channel then carries its own
                                // photometry.
                                if (leo != null && leo.LampData != null && leo.LampData.Module != null &&
                                    leo.LampData.Module.Channels != null)
                                {
                                    foreach (Structure.LampData lampData in lamps)
                                    {
                                        // Here the suffix depends on the export-wide count, not on
                                        // the article snapshot, so any file after the very first
                                        // export write gets "-count".
                                        if (_fileCount > 0)
                                        {
                                            fileNameWithExtNo = Structure.Helper.CreateProperFileName(fileNameWithoutExt + "-" + _fileCount);
                                        }
                                        // Equipment photometry wins over lamp photometry.
                                        // Deduplication uses PhotometryFile's content ID, but the
                                        // file that is written is the first entry of Equip.Files.
                                        if (lampData.Equip != null && lampData.Equip.PhotometryFile != null)
                                        {
                                            if (dict.Count != 0)
                                            {
                                                if (!dict.ContainsValue(lampData.Equip.PhotometryFile.FileContentID))
                                                {
                                                    x++;
                                                    dict.Add(x, lampData.Equip.PhotometryFile.FileContentID);
                                                    List<Structure.LampData> temp = new List<Structure.LampData>();
                                                    temp.Add(lampData);
                                                    // Example: a 2000 lm lamp with noLamps 3 gives a
                                                    // factor of 6. ConvertToIES reads it during this one
                                                    // write, and it is reset right after.
                                                    _multiplierFactor = lampData.Lamp.LampData.Flux / 1000 * noLamps;
                                                    if (WritePhotometricFile(lampData.Equip.Files[0], targetDir, fileType,
                                                        fileNameWithExtNo, values, manufName, art.GetName(0),
                                                        art.GetNumber(0), temp, hasModel3D, art.GetDescription(0), rotateIES, wallMount, useModelLeoSize, noLamps))
                                                        _fileCount++;
                                                    _multiplierFactor = 0;
                                                }
                                            }
                                            else
                                            {
                                                x++;
                                                dict.Add(x, lampData.Equip.PhotometryFile.FileContentID);
                                                List<Structure.LampData> temp = new List<Structure.LampData>();
                                                temp.Add(lampData);
                                                _multiplierFactor = lampData.Lamp.LampData.Flux / 1000 * noLamps;
                                                if (WritePhotometricFile(lampData.Equip.Files[0], targetDir, fileType, fileNameWithExtNo, values,
                                                    manufName, art.GetName(0), art.GetNumber(0), temp, hasModel3D, art.GetDescription(0), rotateIES, wallMount, useModelLeoSize, noLamps))
                                                    _fileCount++;
                                                _multiplierFactor = 0;
                                            }
                                        }
                                        else if (lampData.Lamp != null && lampData.Lamp.PhotometryFile != null)
                                        {
                                            if (dict.Count != 0)
                                            {
                                                if (!dict.ContainsValue(lampData.Lamp.PhotometryFile.FileContentID))
                                                {
                                                    x++;
                                                    dict.Add(x, lampData.Lamp.PhotometryFile.FileContentID);
                                                    List<Structure.LampData> temp = new List<Structure.LampData>();
                                                    temp.Add(lampData);
                                                    _multiplierFactor = lampData.Lamp.LampData.Flux / 1000 * noLamps;
                                                    if (WritePhotometricFile(lampData.Lamp.Files[0], targetDir, fileType, fileNameWithExtNo, values,
                                                        manufName, art.GetName(0), art.GetNumber(0), temp, hasModel3D, art.GetDescription(0), rotateIES, wallMount, useModelLeoSize, noLamps))
                                                        _fileCount++;
                                                    _multiplierFactor = 0;
                                                }
                                            }
                                            else
                                            {
                                                x++;
                                                dict.Add(x, lampData.Lamp.PhotometryFile.FileContentID);
                                                List<Structure.LampData> temp = new List<Structure.LampData>();
                                                temp.Add(lampData);
                                                _multiplierFactor = lampData.Lamp.LampData.Flux / 1000 * noLamps;
                                                if (WritePhotometricFile(lampData.Lamp.Files[0], targetDir, fileType, fileNameWithExtNo, values,
                                                    manufName, art.GetName(0), art.GetNumber(0), temp, hasModel3D, art.GetDescription(0), rotateIES, wallMount, useModelLeoSize, noLamps))
                                                    _fileCount++;
                                                _multiplierFactor = 0;
                                            }
                                        }
                                    }
                                }
                                else
                                { //Lampendaten aus LampData, ohne LDC
                                    if (dict.Count != 0)
                                    {
                                        if (!dict.ContainsValue(leo.LightEmittingSurface.LDC.FileContentID))
                                        {
                                            x++;
                                            dict.Add(x, leo.LightEmittingSurface.LDC.FileContentID);
                                            _multiplierFactor = lamps[0].Lamp.LampData.Flux / 1000 * noLamps;
                                            if (WritePhotometricFile(leo.LightEmittingSurface.LDC, targetDir, fileType, fileNameWithExtNo,
                                                values, manufName, art.GetName(0), art.GetNumber(0), lamps, hasModel3D, art.GetDescription(0), rotateIES, wallMount, useModelLeoSize, noLamps))
                                                _fileCount++;
                                            _multiplierFactor = 0;
                                        }
                                    }
                                    else
                                    {
                                        x++;
                                        dict.Add(x, leo.LightEmittingSurface.LDC.FileContentID);
                                        _multiplierFactor = lamps[0].Lamp.LampData.Flux / 1000 * noLamps;
                                        if (WritePhotometricFile(leo.LightEmittingSurface.LDC, targetDir, fileType, fileNameWithExtNo, values,
                                            manufName, art.GetName(0), art.GetNumber(0), lamps, hasModel3D, art.GetDescription(0), rotateIES, wallMount, useModelLeoSize, noLamps))
                                            _fileCount++;
                                        _multiplierFactor = 0;
                                    }
                                }
                            }
                            else
                            {
                                // Without plain lamps, the first lamp that brings its own
                                // photometry is borrowed as header data, either when it has lamp
                                // data or when it comes from a module.
                                if (lampsWithLdc != null && lampsWithLdc.Count > 0 &&
                                    lampsWithLdc[0] != null && lampsWithLdc[0].Lamp != null &&
                                    lampsWithLdc[0].Lamp.LampData != null)
                                {
                                    lamps.Add(lampsWithLdc[0]);
                                }
                                else if (lampsWithLdc != null && lampsWithLdc.Count > 0 && lampsWithLdc[0] != null &&
                                         lampsWithLdc[0].Module != null)
                                {
                                    lamps.Add(lampsWithLdc[0]);
                                }
                                if (lamps != null && lamps.Count > 0 && lamps[0] != null && lamps[0].Equip != null)
                                {
                                    noLamps = lamps[0].Equip.NoLamps;
                                }
                                if (dict.Count != 0)
                                {
                                    if (!dict.ContainsValue(leo.LightEmittingSurface.LDC.FileContentID))
                                    {
                                        x++;
                                        dict.Add(x, leo.LightEmittingSurface.LDC.FileContentID);
                                        // A factor of 0 means no rescaling by the converter: the
                                        // flux values already in the source photometry are kept.
                                        if (lamps != null && lamps.Count > 0 && lamps[0].Lamp != null &&
                                            lamps[0].Lamp.LampData != null && lamps[0].Lamp.LampData.Flux > 0)
                                        {
                                            _multiplierFactor = lamps[0].Lamp.LampData.Flux / 1000 * noLamps;
                                        }
                                        else
                                        {
                                            _multiplierFactor = 0; //standard case, values are in LDC
                                        }
                                        if (WritePhotometricFile(leo.LightEmittingSurface.LDC, targetDir, fileType, fileNameWithExtNo,
                                            values, manufName, art.GetName(0), art.GetNumber(0), lamps, hasModel3D, art.GetDescription(0), rotateIES, wallMount, useModelLeoSize, noLamps))
                                            _fileCount++;
                                        _multiplierFactor = 0;
                                    }
                                }
                                else
                                {
                                    x++;
                                    dict.Add(x, leo.LightEmittingSurface.LDC.FileContentID);
                                    if (lamps != null && lamps.Count > 0 && lamps[0].Lamp != null &&
                                        lamps[0].Lamp.LampData != null && lamps[0].Lamp.LampData.Flux > 0)
                                    {
                                        _multiplierFactor = lamps[0].Lamp.LampData.Flux / 1000 * noLamps;
                                    }
                                    else
                                    {
                                        _multiplierFactor = 0; //standard case, values are in LDC
                                    }
                                    if (WritePhotometricFile(leo.LightEmittingSurface.LDC, targetDir, fileType, fileNameWithExtNo,
                                        values, manufName, art.GetName(0), art.GetNumber(0), lamps, hasModel3D, art.GetDescription(0), rotateIES, wallMount, useModelLeoSize, noLamps))
                                        _fileCount++;
                                    _multiplierFactor = 0;
                                }
                            }

                            // Extra files per lamp or per equipment are written only when the LES
                            // lets lamps override its photometry; otherwise this LEO is done.
                            var lampCanOverridePhotometry = leo.LightEmittingSurface.LampCanOverridePhotometry;
                            if (!lampCanOverridePhotometry) continue;

                            if (lampsWithLdc.Count > 0)
                            {
                                foreach (var lampData in lampsWithLdc)
                                {
                                    // Only lamp photometries whose file name differs from the LES
                                    // photometry produce an extra file; the dictionary then
                                    // filters out repeated content.
                                    if (leo.LightEmittingSurface.LDC.FileName != null &&
                                        leo.LightEmittingSurface.LDC.FileName != lampData.Lamp.PhotometryFile.FileName)
                                    {
                                        if (dict.Count != 0)
                                        {
                                            if (!dict.ContainsValue(lampData.Lamp.PhotometryFile.FileContentID))
                                            {
                                                x++;
                                                dict.Add(x, lampData.Lamp.PhotometryFile.FileContentID);
                                                // Suffixed whenever any file has been written in
                                                // this export, so the extra file gets a name
                                                // distinct from the main one.
                                                if (_fileCount > 0)
                                                {
                                                    fileNameWithExtNo = Structure.Helper.CreateProperFileName(fileNameWithoutExt + "-" + _fileCount);
                                                }
                                                if (lampData != null && lampData.Lamp != null &&
                                                    lampData.Lamp.LampData != null &&
                                                    lampData.Lamp.LampData.Flux > 0)
                                                {
                                                    _multiplierFactor = lampData.Lamp.LampData.Flux / 1000 * noLamps;
                                                }
                                                else
                                                {
                                                    _multiplierFactor = 0;
                                                }
                                                // Each overriding lamp gets its own file, with a
                                                // header listing only that lamp.
                                                if (WritePhotometricFile(lampData.Lamp.PhotometryFile, targetDir, fileType, fileNameWithExtNo, values,
                                                    manufName, art.GetName(0),
                                                    art.GetNumber(0), new List<Structure.LampData> {lampData}, hasModel3D, art.GetDescription(0), rotateIES, wallMount, useModelLeoSize, noLamps))
                                                    _fileCount++;
                                                _multiplierFactor = 0;
                                            }
                                        }
                                        else
                                        {
                                            x++;
                                            dict.Add(x, lampData.Lamp.PhotometryFile.FileContentID);
                                            if (lampData != null && lampData.Lamp != null &&
                                                lampData.Lamp.LampData != null &&
                                                lampData.Lamp.LampData.Flux > 0)
                                            {
                                                _multiplierFactor = lampData.Lamp.LampData.Flux / 1000 * noLamps;
                                            }
                                            else
                                            {
                                                _multiplierFactor = 0;
                                            }
                                            if (WritePhotometricFile(lampData.Lamp.PhotometryFile, targetDir, fileType, fileNameWithExtNo, values,
                                                manufName, art.GetName(0),
                                                art.GetNumber(0), new List<Structure.LampData> {lampData}, hasModel3D, art.GetDescription(0), rotateIES, wallMount, useModelLeoSize, noLamps))
                                                _fileCount++;
                                            _multiplierFactor = 0;
                                        }
                                    }
                                }
                            }

                            // Equipment with its own photometry produces one file per equipment
                            // ID. GetLampsOfEquipments groups the lamps, so the file header lists
                            // every lamp that uses that equipment.
                            if (equipmentsWithLdc.Count > 0)
                            {
                                //checking for multiple use of equipment
                                var dictEq = GetLampsOfEquipments(equipmentsWithLdc);
                                List<int> usedIDs = new List<int>();

                                foreach (var lampData in equipmentsWithLdc)
                                {
                                    // The equipment's own lamp count replaces noLamps for this
                                    // file. No multiplier is set on these writes, so
                                    // _multiplierFactor stays at the 0 left by the previous reset.
                                    int equipmentNoLamps = 1;
                                    if (lampData != null && lampData.Equip != null)
                                    {
                                        equipmentNoLamps = lampData.Equip.NoLamps;
                                    }
                                    if (usedIDs.Contains(lampData.Equip.ID))
                                    {
                                        continue; //when already used, continue
                                    }
                                    if (_fileCount > 0)
                                    {
                                        fileNameWithExtNo = Structure.Helper.CreateProperFileName(fileNameWithoutExt + "-" + _fileCount);
                                    }
                                    if (dictEq.ContainsKey(lampData.Equip.ID))
                                    {
                                        if (dict.Count != 0)
                                        {
                                            if (!dict.ContainsValue(lampData.Equip.PhotometryFile.FileContentID))
                                            {
                                                x++;
                                                dict.Add(x, lampData.Equip.PhotometryFile.FileContentID);
                                                // dictEq holds every LampData that shares this
                                                // equipment ID, and all of them go into the header
                                                // of the single file.
                                                if (WritePhotometricFile(lampData.Equip.PhotometryFile, targetDir, fileType, fileNameWithExtNo, values,
                                                    manufName, art.GetName(0),
                                                    art.GetNumber(0), dictEq[lampData.Equip.ID], hasModel3D, art.GetDescription(0), rotateIES, wallMount, useModelLeoSize, equipmentNoLamps))
                                                    _fileCount++;
                                            }
                                        }
                                        else
                                        {
                                            x++;
                                            dict.Add(x, lampData.Equip.PhotometryFile.FileContentID);
                                            if (WritePhotometricFile(lampData.Equip.PhotometryFile, targetDir, fileType, fileNameWithExtNo, values,
                                                manufName, art.GetName(0),
                                                art.GetNumber(0), dictEq[lampData.Equip.ID], hasModel3D, art.GetDescription(0), rotateIES, wallMount, useModelLeoSize, equipmentNoLamps))
                                                _fileCount++;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception in one LEO is recorded under its current file name and
                            // the export continues with the next LEO, so a partial export still
                            // returns a count.
                            AddError(fileNameWithExtNo, e);
                        }
                    }
                }
            }

            CloseCon();

            // The count of files reported as written in this run; failures are in Errors.
            return _fileCount;
        }

        /// <summary>
        /// Replaces each placeholder with article data in language 0 and then passes the result
        /// through CreateProperFileName. Example: pattern "&lt;Article_ID&gt;-x" for article ID 42
        /// gives "42-x" before that cleanup.
        /// </summary>
        private string CreateFromFileNamePattern(Structure.Article article)
        {
            var name = _fileNamePattern.Replace("<Manufacturer_Name>", article.Manufacturer);
            name = name.Replace("<Article_ID>", article.ID.ToString());
            name = name.Replace("<Article_Name>", article.GetName(0));
            name = name.Replace("<Article_Number>", article.GetNumber(0));
            name = name.Replace("<Article_Identifier>", article.InternalIdentifier);
            return Structure.Helper.CreateProperFileName(name);
        }

        /// <summary>
        /// Strips backslashes that would otherwise make Path.Combine treat parts of the name as
        /// folders. Double backslashes go first, then any single one, so "a\\b" and "a\b" both
        /// become "ab".
        /// </summary>
        private string GetValidFileName(String fileNameWithoutExt)
        {

            fileNameWithoutExt = fileNameWithoutExt.Replace(@"\\", @"");
            fileNameWithoutExt = fileNameWithoutExt.Replace(@"\", @"");

            return fileNameWithoutExt;
        }

        /// <summary>
        /// LastException always takes the newest exception. The map keeps the first one per key, so
        /// repeated failures under one file name are not duplicated.
        /// </summary>
        private void AddError(string fileName, Exception exception)
        {
            LastException = exception;

            if (!_errors.ContainsKey(fileName))
            {
                _errors.Add(fileName, exception);
            }
        }

        /// <summary>
        /// Groups LampData by equipment ID and skips entries already in a group. Example: entries
        /// a, b, c with equipment IDs 5, 5 and 7 give {5: [a, b], 7: [c]}. A null list yields an
        /// empty dictionary.
        /// </summary>
        private Dictionary<int, List<Structure.LampData>> GetLampsOfEquipments(List<Structure.LampData> equipmentsWithLdc)
        {
            var result = new Dictionary<int, List<Structure.LampData>>();

            if (equipmentsWithLdc != null)
            {
                foreach (var eq in equipmentsWithLdc)
                {
                    if (result.ContainsKey(eq.Equip.ID))
                    {
                        if (result[eq.Equip.ID] != null)
                        {
                            if(!result[eq.Equip.ID].Contains(eq)) result[eq.Equip.ID].Add(eq);
                        }
                        else
                        {
                            result[eq.Equip.ID] = new List<Structure.LampData> {eq};
                        }
                    }
                    else
                    {
                        result.Add(eq.Equip.ID, new List<Structure.LampData> {eq});
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Yields an empty string when the file does not exist or carries no file version, so it
        /// can be formatted straight into a header.
        /// </summary>
        public static string GetFileVersion(string path)
        {
            if (!File.Exists(path))
                return string.Empty;
            var vi = FileVersionInfo.GetVersionInfo(path);

            return vi.FileVersion ?? string.Empty;
        }

        /// <summary>
        /// Adapts LEO sizes to the IES layout, which marks round openings with negative width and
        /// length. Round with width and height 0: both become -|length|, so length 0.2 gives -0.2
        /// and -0.2. Rectangular with one size 0: the other is copied. Every other case swaps the
        /// two values, so width 0.1 and length 0.5 become 0.5 and 0.1.
        /// </summary>
        private static void DoIESDimensions(ref double width, ref double length, ref double height, double isRound, bool rotateIes)
        {
            if ((isRound == 1) && width == 0 && height == 0)
            {
                length = Math.Abs(length);
                width = -length;
                length = -length;
            }
            else if ((isRound == 1) && (width == 0) || ((isRound == 1) && (length == 0) && rotateIes))
            {
                if (length != 0)
                {
                    length = Math.Abs(length);
                    width = -length;
                    length = -length;
                }
                else if (width != 0)
                {
                    width = Math.Abs(width);
                    length = -width;
                    width = -width;
                }
            }
            else if (isRound == 1 && width > 0 && length > 0)
            {
                width = -width;
                length = -length;
            }
            else if (isRound == 0 && width == 0 && length > 0)
            {
                width = length;
            }
            else if (isRound == 0 && width > 0 && length == 0)
            {
                length = width;
            }
            else
            {
                var temp = width;
                width = length;
                length = temp;
            }
        }

        /// <summary>
        /// Case-insensitive, so "tilt=none" and "TILT=INCLUDE" are both found; used with FindIndex
        /// to locate the TILT line.
        /// </summary>
        private static Boolean TiltLineFinder(String line)
        {
            return line.StartsWith("TILT", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Order matters: FillDiValues fills the case values and returns the length axis, which
        /// FillLeoValues needs, and the two list fillers read only the LEO. Every size starts at 0,
        /// so keys that no step writes stay 0 for the writers.
        /// </summary>
        private static void FillValues(Structure.DataItem di, Structure.LEO leo, bool wallMount,
            out Dictionary<string, double> values, out List<Structure.LampData> lamps, out List<Structure.LampData> lampsWithLdc,
            out List<Structure.LampData> equipmentsWithLdc, bool rotateIes)
        {
            values = new Dictionary<string, double>
            {
                {TextLeoLength, 0},
                {TextLeoWidth, 0},
                {TextCaseLength, 0},
                {TextCaseWidth, 0},
                {TextCaseHeight, 0},
                {TextC0, 0},
                {TextC90, 0},
                {TextC180, 0},
                {TextC270, 0},
                {CaseIsRound, 0},
                {LeoIsRound,0}

            };
            lamps = new List<Structure.LampData>();
            lampsWithLdc = new List<Structure.LampData>();
            equipmentsWithLdc = new List<Structure.LampData>();

            var length = FillDiValues(di, wallMount, ref values);
            FillLeoValues(leo, length, ref values, rotateIes);
            FillLampLists(leo, ref lamps, ref lampsWithLdc);
            FillLdcEquipmentList(leo, ref equipmentsWithLdc);
        }

        /// <summary>
        /// The main lamp goes to lamps unless the LES and the equipment both allow overriding and
        /// the lamp has its own photometry; then it goes to lampsWithLdc. Optional lamps use only
        /// the equipment flag and the lamp's photometry. Modules on either path go through
        /// FillLampListsWithModules.
        /// </summary>
        private static void FillLampLists(Structure.LEO leo, ref List<Structure.LampData> lamps,
            ref List<Structure.LampData> lampsWithLdc)
        {
            if (leo != null)
            {
                if (leo.LampData != null && leo.LampData.Equip != null)
                {
                    if (leo.LampData.Lamp != null) //if lamp is given, which will mainly be the case.
                    {
                        //only to be used if no LDC available at OptLampdata level or at all level dependend of LampCanOverrideSwitch

                        if (!leo.LightEmittingSurface.LampCanOverridePhotometry ||
                            leo.LampData.Lamp.PhotometryFile == null || !leo.LampData.Equip.LampCanOverridePhotometry )
                            lamps.Add(leo.LampData); //can only be, if no lampsWithLdc exist.
                        else if (leo.LampData.Lamp.PhotometryFile != null && leo.LampData.Equip.LampCanOverridePhotometry)
                            lampsWithLdc.Add(leo.LampData);
                    }
                    else if (leo.LampData.Module != null) //if module is given
                    {
                        FillLampListsWithModules(leo.LampData.Module, leo.LightEmittingSurface.LampCanOverridePhotometry, leo.LampData.Equip.LampCanOverridePhotometry, ref lamps, ref lampsWithLdc);

                    }
                }

                if (leo.LampDataOptionals != null)
                {
                    foreach (var lampData in leo.LampDataOptionals)
                    {
                        if (lampData != null)
                        {
                            if (lampData.Lamp != null)
                            {
                                //only to be used if no LDC available
                                if (lampData.Lamp.PhotometryFile == null || !lampData.Equip.LampCanOverridePhotometry)
                                    lamps.Add(lampData);
                                else if (lampData.Lamp.PhotometryFile != null &&
                                         lampData.Equip.LampCanOverridePhotometry)
                                    lampsWithLdc.Add(lampData);
                            }
                            else if (lampData.Module != null)
                            {
                                FillLampListsWithModules(lampData.Module, leo.LightEmittingSurface.LampCanOverridePhotometry,lampData.Equip.LampCanOverridePhotometry, ref lamps, ref lampsWithLdc);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When overriding is not allowed on both levels, or the module has no photometric geometry
        /// first, each channel with exactly two geometries becomes a LampData pairing its Equipment
        /// and LampGeometry in either order. Channels with other geometry counts are skipped.
        /// Otherwise the module's photometry becomes one synthetic entry in lampsWithLdc.
        /// </summary>
        private static void FillLampListsWithModules(Structure.Module module, bool leoLetOverwrite, bool equipmentCanOverwrite,
            ref List<Structure.LampData> lamps, ref List<Structure.LampData> lampsWithLdc)
        {
            if (module != null)
            {
                if(!leoLetOverwrite || !equipmentCanOverwrite || (module.Geometries == null) || (module.Geometries.Count == 0) || !(module.Geometries[0] is Structure.PhotometricGeometry))
                {
                             
                    foreach (Structure.Channel channel in module.Channels) //channel are separate LDCs in multi
                    {
                        if (channel.Geometries.Count == 2)
                        {
                            var nLD = new Structure.LampData();

                            if (channel.Geometries[0] is Structure.Equipment)
                            {

                                nLD.Equip = (Structure.Equipment)channel.Geometries[0];
                                nLD.Lamp = (Structure.LampGeometry)channel.Geometries[1];
                            }
                            else
                            {
                                nLD.Equip = (Structure.Equipment)channel.Geometries[1];
                                nLD.Lamp = (Structure.LampGeometry)channel.Geometries[0];
                            }
                            //only to be used if no LDC parent available at four-level
                            //if equip has LDC File, it is not in module as there was a change to go all-level
                            lamps.Add(nLD); 
                        }
                    }
                }
                else if ((module.Geometries != null) && (module.Geometries.Count > 0) &&
                         module.Geometries[0] is Structure.PhotometricGeometry)
                {
                    var pGeo = (Structure.PhotometricGeometry)module.Geometries[0];
                    if (pGeo.LDC != null) //reduced complete
                    {
                        // The synthetic entry has only a lamp geometry holding the module's
                        // photometry, so the export can treat it like a lamp with its own file.
                        var nLD = new Structure.LampData();
                        if (nLD.Lamp == null)
                            nLD.Lamp = new Structure.LampGeometry();
                        nLD.Lamp.PhotometryFile = pGeo.LDC;
                        lampsWithLdc.Add(nLD);
                    }
                }
            }
        }


        /// <summary>
        /// Collects main and optional lamps whose equipment has its own photometry, but only when
        /// both the equipment and the LES allow overriding. The main lamp also needs a lamp
        /// geometry.
        /// </summary>
        private static void FillLdcEquipmentList(Structure.LEO leo, ref List<Structure.LampData> equipmentsWithLdc)
        {
            if (leo.LampData != null && leo.LampData.Lamp != null && leo.LampData.Equip != null &&
                leo.LampData.Equip.PhotometryFile != null && leo.LampData.Equip.LampCanOverridePhotometry &&
                leo.LightEmittingSurface.LampCanOverridePhotometry) //only at all Level or if no lamp in LampData (,wrote to foundAtThree)
            {
                equipmentsWithLdc.Add(leo.LampData);
            }
            if (leo.LampDataOptionals != null)
            {
                foreach (var lampData in leo.LampDataOptionals)
                {
                    if (lampData != null && lampData.Equip.PhotometryFile != null && lampData.Equip.LampCanOverridePhotometry &&
                        leo.LightEmittingSurface.LampCanOverridePhotometry) //only at all Level
                    {
                        equipmentsWithLdc.Add(lampData);
                    }
                }
            }

        }

        /// <summary>
        /// Works in the model's meters, as the caller multiplies by 1000 only when writing LDT. The
        /// round flag comes from GeoData.Shape2D being 2, and the fallback fills any size still 0
        /// from Z, then X, then Y.
        /// </summary>
        private static void FillLeoValues(Structure.LEO leo, string length,
            ref Dictionary<string, double> values, bool rotateIes)
        {
            values[LeoIsRound] = 0;
            if (leo.LightEmittingSurface.GeoData.Shape2D == 2)
            {
                values[LeoIsRound] = 1;
            }

            //Ergänzung leoWidth und leoLength bei round-shape auf 0
            if (leo.LightEmittingSurface.Shape2D == 1) // 1/2 Rectangle || 4/8 Ellipse || 16/32 Circle || 64/128 Disc, 1/4/16/64 - default, 2/8/32/128 - free
            {
                // Example with axis "Y", SizeX 0.1, SizeY 0.6 and SizeZ 0: length 0.6 and width
                // 0.1. A zero size on the width axis falls back to the third axis.
                switch (length)
                {
                    case "Y":
                        values[TextLeoLength] = leo.LightEmittingSurface.SizeY;
                        values[TextLeoWidth] =
                            leo.LightEmittingSurface.SizeX == 0 ? leo.LightEmittingSurface.SizeZ : leo.LightEmittingSurface.SizeX;
                        break;
                    case "X":
                        values[TextLeoLength] = leo.LightEmittingSurface.SizeX;
                        values[TextLeoWidth] =
                            leo.LightEmittingSurface.SizeY == 0 ? leo.LightEmittingSurface.SizeZ : leo.LightEmittingSurface.SizeY;
                        break;
                    case "Z":
                        values[TextLeoLength] = leo.LightEmittingSurface.SizeZ;
                        values[TextLeoWidth] =
                            leo.LightEmittingSurface.SizeX == 0 ? leo.LightEmittingSurface.SizeY : leo.LightEmittingSurface.SizeX;
                        break;
                }
            }
            else
            {
                values[TextLeoWidth] = 0;
            }

            //Länge/Breite auf möglichen Wert setzen
            if (values[TextLeoLength] == 0)
            {
                if (((leo.LightEmittingSurface.SizeZ != 0) && (values[TextLeoWidth] != leo.LightEmittingSurface.SizeZ)) ||
                    ((leo.LightEmittingSurface.SizeZ != 0) &&
                     ((leo.LightEmittingSurface.SizeZ == leo.LightEmittingSurface.SizeY) ||
                      (leo.LightEmittingSurface.SizeZ == leo.LightEmittingSurface.SizeX))))
                {
                    values[TextLeoLength] = leo.LightEmittingSurface.SizeZ;
                }
                else if (((leo.LightEmittingSurface.SizeX != 0) && (values[TextLeoWidth] != leo.LightEmittingSurface.SizeX)) ||
                         ((leo.LightEmittingSurface.SizeX != 0) &&
                          ((leo.LightEmittingSurface.SizeX == leo.LightEmittingSurface.SizeY) ||
                           (leo.LightEmittingSurface.SizeX == leo.LightEmittingSurface.SizeZ))))
                {
                    values[TextLeoLength] = leo.LightEmittingSurface.SizeX;
                }
                else
                {
                    values[TextLeoLength] = leo.LightEmittingSurface.SizeY;
                }
            }

            if (values[TextLeoWidth] == 0)
            {
                if (((leo.LightEmittingSurface.SizeZ != 0) && (values[TextLeoLength] != leo.LightEmittingSurface.SizeZ)) ||
                    ((leo.LightEmittingSurface.SizeZ != 0) &&
                     ((leo.LightEmittingSurface.SizeZ == leo.LightEmittingSurface.SizeY) ||
                      (leo.LightEmittingSurface.SizeZ == leo.LightEmittingSurface.SizeX))))
                {
                    values[TextLeoWidth] = leo.LightEmittingSurface.SizeZ;
                }
                else if (((leo.LightEmittingSurface.SizeX != 0) && (values[TextLeoLength] != leo.LightEmittingSurface.SizeX)) ||
                         ((leo.LightEmittingSurface.SizeX != 0) &&
                          ((leo.LightEmittingSurface.SizeX == leo.LightEmittingSurface.SizeY) ||
                           (leo.LightEmittingSurface.SizeX == leo.LightEmittingSurface.SizeZ))))
                {
                    values[TextLeoWidth] = leo.LightEmittingSurface.SizeX;
                }
                else
                {
                    values[TextLeoWidth] = leo.LightEmittingSurface.SizeY;
                }
            }
            // Ende Ergänzung

            if (rotateIes)
            {
                double tmp = values[TextLeoLength];
                values[TextLeoLength] = values[TextLeoWidth];
                values[TextLeoWidth] = tmp;
            }

            // Without CHeights the four C-plane heights stay 0, which later makes the IES height
            // 0.
            if (leo.LightEmittingSurface.CHeights != null)
            {
                values[TextC0] = leo.LightEmittingSurface.CHeights.HeightC0;
                values[TextC90] = leo.LightEmittingSurface.CHeights.HeightC90;
                values[TextC180] = leo.LightEmittingSurface.CHeights.HeightC180;
                values[TextC270] = leo.LightEmittingSurface.CHeights.HeightC270;
            }
        }

        /// <summary>
        /// Case sizes in meters from the data item geometry: Y is length, X is width, Z is height.
        /// Without a geometry only the shape is set to 0, so all case sizes and the round flag keep
        /// their initial 0.
        /// </summary>
        private static string FillDiValues(Structure.DataItem di, bool wallMount,
            ref Dictionary<string, double> values)
        {
            if (di.Geo == null)
            {
                values[CaseShape] = 0;
                return "Y";
            }
            values[CaseShape] = di.Geo.Shape3D;
            values[TextCaseWidth] = 0;
            values[TextCaseLength] = 0;
            values[TextCaseHeight] = 0;
            var caseLength = di.Geo.SizeY;
            var caseWidth = di.Geo.SizeX;
            var length = "Y";
            values[TextCaseHeight] = di.Geo.SizeZ;
            if (caseLength != 0) values[TextCaseLength] = caseLength;
            // Shapes 16, 8 and 2 count as round with width 0, and shape 8 also drops the height.
            // Shapes 128 and 32 count as round with SizeX as length and SizeY as width.
            if (di.Geo.Shape3D == 16 || di.Geo.Shape3D == 8 || di.Geo.Shape3D == 2)
            {
                values[CaseIsRound] = 1;
                values[TextCaseWidth] = 0;
                if (di.Geo.Shape3D == 8) values[TextCaseHeight] = 0; //Ellipse/Circle Upright out
            }
            else if (di.Geo.Shape3D == 128 || di.Geo.Shape3D == 32)
            {
                values[TextCaseWidth] = caseWidth;
                values[CaseIsRound] = 1;
                values[TextCaseLength] = caseWidth;
                values[TextCaseWidth] = caseLength;
            }
            else
            {
                values[TextCaseWidth] = caseWidth;
                values[CaseIsRound] = 0;
            }

            // Example: a wall mount with SizeX 0.3, SizeY 0.5 and SizeZ 0.1 ends with length 0.5,
            // width 0.1 and height 0.3.
            if (wallMount)
            {
                var tmp = values[TextCaseHeight];
                values[TextCaseHeight] = values[TextCaseWidth];
                values[TextCaseWidth] = tmp;
            }
            return length;
        }

        /// <summary>
        /// IES has one height, so one C-plane height is chosen: C0 when it and at least one other
        /// height are positive, else the first positive of C90, C180 and C270. Example: C0 0.05 and
        /// C90 0.04 give 0.05; C0 0 and C180 0.03 give 0.03. If none of these applies the result is
        /// 0.
        /// </summary>
        private double GetCHeightForIES(double heightC0, double heightC90, double heightC180, double heightC270)
        {
            if (heightC0 > 0 && (heightC90 > 0 || heightC180 > 0 || heightC270 > 0))
            {
                return heightC0;
            }
            if (heightC90 > 0)
            {
                return heightC90;
            }
            if (heightC180 > 0)
            {
                return heightC180;
            }
            if (heightC270 > 0)
            {
                return heightC270;
            }

            return 0;
        }

        private bool WritePhotometricFile(Structure.File ldc, string targetDir, PhotometryType outputType,
            string fileNameWithoutExt, IDictionary<string, double> values, string manufName, string artName,
            string artNo, List<Structure.LampData> lamps, bool hasModel, string description, bool rotateIes, bool wallmount, bool useModelLeoSize, int noLamps)
        {
            // Dispatches on the requested format. NONE keeps the source format, while LDT and IES
            // convert first when the source differs.
            bool written = false;
            var photType = TestPhotometry(ldc);
            // Only the raw TM14 and LTLI copies and the error key use this path. The LDT and IES
            // writers build their own paths through GetFilePath.
            var targetFileName = Path.Combine(targetDir.TrimEnd('\\'), fileNameWithoutExt);
            var extension = string.Empty;
            var cheight = GetCHeightForIES(values[TextC0], values[TextC90], values[TextC180], values[TextC270]);
            switch (outputType)
            {
                case PhotometryType.LDT:
                    extension = "ldt";
                    // The conversion result is not checked: if it fails, WritePhotometryToLDT sees
                    // a non-LDT file and returns false, which is then recorded below.
                    if (photType != outputType)
                        ConvertToLDT(ref ldc);
                    written = WritePhotometryToLDT(ldc, values[TextLeoLength], values[TextLeoWidth],
                        values[TextCaseLength], values[TextCaseWidth], values[TextCaseHeight], values[TextC0],
                        values[TextC90], values[TextC180], values[TextC270], manufName, artName, artNo,
                        fileNameWithoutExt, targetDir, lamps, hasModel, values[CaseIsRound], wallmount, rotateIes, useModelLeoSize, values[LeoIsRound], values[CaseShape]);
                    break;
                case PhotometryType.IES:
                    extension = "ies";
                    // True when ConvertToIES rescaled the values with _multiplierFactor; the IES
                    // writer then skips its own lumen recalculation.
                    bool convertedAndValuesAdapted = false;
                    if (photType != outputType)
                        convertedAndValuesAdapted = ConvertToIES(ref ldc);

                    // Zeroing is written into the shared values dictionary, so later files for the
                    // same LEO also see LEO sizes of 0 where the case size is 0.
                    if (values[TextCaseWidth] == 0)
                    {
                        values[TextLeoWidth] = 0;
                    }

                    if (values[TextCaseLength] == 0)
                    {
                        values[TextLeoLength] = 0;
                    }

                    written = WritePhotometryToIES(ldc, values[TextLeoLength], values[TextLeoWidth],
                        cheight, values[LeoIsRound], manufName, artName,
                        artNo, fileNameWithoutExt, targetDir, lamps, hasModel, description, rotateIes, wallmount, useModelLeoSize, noLamps, convertedAndValuesAdapted);
                    break;
                case PhotometryType.NONE:

                    // Keeps the stored format. TM14 and LTLI are copied byte for byte with no
                    // header changes, and success is judged by the file existing.
                    switch (photType)
                    {
                        case PhotometryType.LDT:
                            extension = "ldt";
                            written = WritePhotometryToLDT(ldc, values[TextLeoLength], values[TextLeoWidth],
                                values[TextCaseLength], values[TextCaseWidth], values[TextCaseHeight],
                                values[TextC0],
                                values[TextC90], values[TextC180], values[TextC270], manufName, artName, artNo,
                                fileNameWithoutExt, targetDir, lamps, hasModel, values[CaseIsRound], wallmount, rotateIes, useModelLeoSize, values[LeoIsRound], values[CaseShape]);
                            break;
                        case PhotometryType.IES:
                        {
                            extension = "ies";
                            if (values[TextCaseWidth] == 0)
                            {
                                values[TextLeoWidth] = 0;
                            }
                            if (values[TextCaseLength] == 0)
                            {
                                values[TextLeoLength] = 0;
                            }
                            written = WritePhotometryToIES(ldc, values[TextLeoLength], values[TextLeoWidth], cheight,
                                values[CaseIsRound], manufName, artName,
                                artNo, fileNameWithoutExt, targetDir, lamps, hasModel, description, rotateIes, wallmount, useModelLeoSize, noLamps, false);
                        }
                            break;
                        case PhotometryType.TM14:
                            extension = "cib";
                            Structure.Helper.Bytes2File(ldc.BinaryContent, targetFileName + ".cib");
                            written = File.Exists(targetFileName + ".cib");
                            break;
                        case PhotometryType.LTLI:
                            extension = "ltl";
                            Structure.Helper.Bytes2File(ldc.BinaryContent, targetFileName + ".ltl");
                            written = File.Exists(targetFileName + ".ltl");
                            break;
                    }
                    break;
            }
            // Failures are keyed by the full path plus extension, with a null exception. An
            // unknown format leaves the extension empty.
            if (!written)
            {
                AddError(String.Format("{0}.{1}", targetFileName, extension), null);
            }
            return written;
        }

        /// <summary>
        /// Every non-LDT source goes through LDT first, so PhotometricConverter always receives LDT
        /// bytes. The converted bytes replace ldc.BinaryContent, and the static multiplier set by
        /// the export loop is applied during conversion.
        /// </summary>
        private static bool ConvertToIES(ref Structure.File ldc)
        {
            if (TestPhotometry(ldc) != PhotometryType.LDT) if (!ConvertToLDT(ref ldc)) return false;

            var conv = new PhotometricConverter();
            conv.LoadByteArray(ldc.BinaryContent, ldc.FileName);
            conv.MultiplierFactor = _multiplierFactor;
            ldc.BinaryContent = conv.ConvertFile(PhotometryType.IES);
            return true;
        }

        /// <summary>
        /// Loads the bytes into the M3D toolbox product and saves the first light-emitting object
        /// of the first data item as LDT. Any exception, or a null result, gives false.
        /// </summary>
        private static bool ConvertToLDT(ref Structure.File ldc)
        {
            try
            {
                object ldtBytes = ldc.BinaryContent;
                Product mProd = new ProductClass();
                mProd.LoadFromSafearray(ref ldtBytes);
                ldc.BinaryContent = mProd.DataItem[0].LightEmittingObj[0].SaveAsSafearray((int)PhotometricsType.LIPH_LDT) as byte[]; 
                return (ldc.BinaryContent != null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds LDT bytes the same way WritePhotometryToLDT builds its file, but returns them
        /// instead of writing. It has no absolute-photometry, round-LEO or C-plane spacing
        /// handling. It returns null for a non-LDT source.
        /// </summary>
        public static byte[] GetPhotometryFromLDT(Structure.File f, double leoLength, double leoWidth, double caseLength,
           double caseWidth, double caseHeight, double c0, double c90, double c180, double c270, string manufName, string artName,
           string artNo, string targetFileName, string targetDir, List<Structure.LampData> lamps, bool hasModel, double isRound, bool wallmount, bool rotateIES, bool useModelLeoSize)
        {
            if (TestPhotometry(f) != PhotometryType.LDT) return null; //wenn IES, dann nicht
            var s = Encoding.ASCII.GetString(f.BinaryContent);

            var lines =
                new List<string>(s.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'));

            if (!targetFileName.EndsWith(".ldt", StringComparison.CurrentCultureIgnoreCase))
                targetFileName += ".ldt";
            // A null manufacturer becomes an empty line, so the header keeps its fixed line count.
            lines[(int)FixedLdtLines.ManufName] = manufName ?? string.Empty;
            lines[(int)FixedLdtLines.ArtName] = artName;
            lines[(int)FixedLdtLines.ArtNo] = artNo;
            lines[(int)FixedLdtLines.FileName] = targetFileName;

            if (!hasModel)
            {
                // Sizes arrive in meters and LDT stores whole millimeters, so 0.125 becomes "125".
                // A round case without height reuses its length as height.
                lines[(int)FixedLdtLines.CaseLength] = (caseLength*1000).ToString("0");
                lines[(int)FixedLdtLines.CaseWidth] = (caseWidth*1000).ToString("0");
                if (isRound == 1 && caseHeight == 0)
                {
                    lines[(int)FixedLdtLines.CaseHeight] = (caseLength*1000).ToString("0");
                }
                else
                {
                    lines[(int)FixedLdtLines.CaseHeight] = (caseHeight*1000).ToString("0");
                }

                lines[(int) FixedLdtLines.LeoLength] = (leoLength*1000).ToString("0");
                lines[(int) FixedLdtLines.LeoWidth] = (leoWidth*1000).ToString("0");
            }
            else
            {
                // With a model present, the explicit sizes are used only when model sizes are not
                // wanted and both LEO sizes are nonzero. Otherwise the model sizes are used, and
                // if the model lookup fails the source lines stay as they were.
                if (!useModelLeoSize && leoLength != 0 && leoWidth != 0)
                {
                    lines[(int)FixedLdtLines.CaseLength] = (caseLength*1000).ToString("0");
                    lines[(int)FixedLdtLines.CaseWidth] = (caseWidth*1000).ToString("0");
                    if (isRound == 1 && caseHeight == 0)
                    {
                        lines[(int)FixedLdtLines.CaseHeight] = (caseLength*1000).ToString("0");
                    }
                    else
                    {
                        lines[(int)FixedLdtLines.CaseHeight] = (caseHeight*1000).ToString("0");
                    }

                    lines[(int) FixedLdtLines.LeoLength] = (leoLength*1000).ToString("0");
                    lines[(int) FixedLdtLines.LeoWidth] = (leoWidth*1000).ToString("0");
                }
                else
                {
                    double modelCaseLength = 0;
                    double modelCaseWidth = 0;
                    double modelCaseHeight = 0;
                    double modelLeoLength = 0;
                    double modelLeoWidth = 0;

                    if (GetCaseAndLeoFromModel(ref modelCaseLength, ref modelCaseWidth, ref modelCaseHeight,
                        ref modelLeoLength, ref modelLeoWidth, wallmount, rotateIES))
                    {
                        lines[(int) FixedLdtLines.CaseLength] = (modelCaseLength*1000).ToString("0");
                        lines[(int) FixedLdtLines.CaseWidth] = (modelCaseWidth*1000).ToString("0");
                        lines[(int) FixedLdtLines.CaseHeight] = (modelCaseHeight*1000).ToString("0");
                        if (modelLeoWidth == 0 || modelLeoLength == 0)
                        {
                            lines[(int) FixedLdtLines.LeoLength] = (leoLength*1000).ToString("0");
                            lines[(int) FixedLdtLines.LeoWidth] = (leoWidth*1000).ToString("0");
                        }
                        else
                        {
                            lines[(int) FixedLdtLines.LeoLength] = (modelLeoLength*1000).ToString("0");
                            lines[(int) FixedLdtLines.LeoWidth] = (modelLeoWidth*1000).ToString("0");
                        }
                    }
                }
            }

            lines[(int) FixedLdtLines.C0] = (c0*1000).ToString("0");
            lines[(int) FixedLdtLines.C90] = (c90*1000).ToString("0");
            lines[(int) FixedLdtLines.C180] = (c180*1000).ToString("0");
            lines[(int) FixedLdtLines.C270] = (c270*1000).ToString("0");

            if (lamps != null)
            {
                // The lamp sets are cut out (six lines each) and rebuilt from lamps; toSkip keeps
                // the originals for restoring.
                var nrLamps = Convert.ToInt32(lines[(int)FixedLdtLines.NumberLamps].Trim());
                var toSkip = lines.GetRange((int)FixedLdtLines.NumberLamps + 1, nrLamps * 6);
                lines.RemoveRange((int)FixedLdtLines.NumberLamps + 1,
                    nrLamps * 6); // 6 Zeilen pro Lampe. Wird später überschrieben. Bin zu faul, um eine genauere Zuordnung vorzunehmen...
                var tmpNrLamps = 0;
                foreach (var lData in lamps)
                {
                    if (lData.Lamp != null && lData.Equip != null)
                    {
                        ++tmpNrLamps;
                        // Every block is inserted at the same position, so each new lamp lands
                        // before the previous one. With lamps A and B, B's six lines end up first.
                        lines.Insert((int)FixedLdtLines.NumberLamps + 1,
                            lData.Equip.NoLamps.ToString("0"));
                        lines.Insert((int)FixedLdtLines.NumberLamps + 2,
                            lData.Lamp.GetName(0));
                        lines.Insert((int) FixedLdtLines.NumberLamps + 3,
                            (lData.Lamp.LampData.CorrectionFactor*lData.Equip.NoLamps*lData.Lamp.LampData.Flux)
                                .ToString("0") );
                        lines.Insert((int) FixedLdtLines.NumberLamps + 4,
                            lData.Lamp.GetLampColor(0));
                        lines.Insert((int) FixedLdtLines.NumberLamps + 5,
                            lData.Lamp.LampData.ColorIndex.ToString("0"));
                        lines.Insert((int) FixedLdtLines.NumberLamps + 6,
                            lData.Equip.TotalLoad.ToString("0"));
                    }
                }
                // Entries without both lamp and equipment are skipped. If none qualify, the
                // original count and lamp lines are put back unchanged.
                if (tmpNrLamps != 0)
                {
                    lines[(int)FixedLdtLines.NumberLamps] = tmpNrLamps.ToString("0");
                }
                else
                {
                    lines[(int)FixedLdtLines.NumberLamps] = nrLamps.ToString("0"); //take given case
                    lines.InsertRange((int)FixedLdtLines.NumberLamps + 1, toSkip);
                }
            }

            // Lines are joined with CRLF and encoded as ASCII, so non-ASCII characters in names
            // become question marks.
            var all = string.Empty;
            foreach (var line in lines)
            {
                all += line + "\r\n";
            }
            return StringToByteArray(all);
        }

        private static byte[] StringToByteArray(string str)
        {
            var enc = new ASCIIEncoding();
            return enc.GetBytes(str);
        }

        /// <summary>
        /// Rewrites an LDT source into the target file: header fields, case and LEO sizes in
        /// millimeters, C-plane heights, lamp sets and C-plane spacing. It returns false when the
        /// source is not LDT and otherwise reports whether the file exists afterwards.
        /// </summary>
        public static bool WritePhotometryToLDT(Structure.File file, double leoLength, double leoWidth, double caseLength,
            double caseWidth, double caseHeight, double c0, double c90, double c180, double c270, string manufName, string artName,
            string artNo, string targetFileName, string targetDir, List<Structure.LampData> lamps, bool hasModel, double isRound, bool wallmount, bool rotateIES, bool useModelLeoSize, double leoIsRound, double shape)
        {
            if (TestPhotometry(file) != PhotometryType.LDT) return false; //wenn IES, dann nicht

            bool isAbsolutePhotometry = false;
            // Absolute photometry is detected once up front, because it changes the lamp-set lines
            // written further down.
            using (AbsolutePhotometryTools absolutePhotometryTools = new AbsolutePhotometryTools())
            {
                if (absolutePhotometryTools.IsLDCFileAbsolute(file.BinaryContent))
                {
                    isAbsolutePhotometry = true;
                }
            }

            var s = Encoding.ASCII.GetString(file.BinaryContent);

            var lines =
                new List<string>(s.Replace("\r\n", "\n").Replace("\r", "\n").Split(new[] {'\n'}));
            var nrCPlanes = 0;
            // The C-plane count sizes the array of C angles. A parse failure leaves 0, and the
            // array is then empty.
            var checkNrCPlanes = lines[(int) FixedLdtLines.NumberCPlanes];
            double tmp;
            PhotometricConverter.ParseToDouble(checkNrCPlanes, out tmp);
            nrCPlanes = Convert.ToInt32(tmp);
            var cPlaneValues = new double[nrCPlanes];

            if (!targetFileName.EndsWith(".ldt", StringComparison.CurrentCultureIgnoreCase))
                targetFileName += ".ldt";
            manufName = manufName ?? string.Empty;
            lines[(int)FixedLdtLines.ManufName] = manufName;
            // Line breaks inside the article name would shift every following fixed line index, so
            // they are removed.
            artName = artName.Replace("\n","");
            lines[(int)FixedLdtLines.ArtName] = artName;
            lines[(int)FixedLdtLines.ArtNo] = artNo;
            lines[(int)FixedLdtLines.FileName] = targetFileName;

            if (!hasModel)
            {
                lines[(int)FixedLdtLines.CaseLength] = (caseLength*1000).ToString("0");
                lines[(int)FixedLdtLines.CaseWidth] = (caseWidth*1000).ToString("0");
                if (isRound == 1 && caseHeight == 0)
                {
                    lines[(int)FixedLdtLines.CaseHeight] = (caseLength*1000).ToString("0");
                }
                else
                {
                    lines[(int)FixedLdtLines.CaseHeight] = (caseHeight*1000).ToString("0");
                }

                // Shapes 2, 8 and 16 are the ones FillDiValues treats as round with width 0, so
                // the case width line is forced to 0.
                if ((shape == 2.0) || (shape == 8.0) || (shape == 16.0))
                    lines[(int)FixedLdtLines.CaseWidth] = "0"; //GD-142 new def for LDT

                // A round LEO is written with width 0 and its diameter as length, here and in each
                // branch below.
                if (leoIsRound == 1)
                {
                    lines[(int) FixedLdtLines.LeoLength] = (leoLength*1000).ToString("0");
                    lines[(int) FixedLdtLines.LeoWidth] = (0).ToString("0");
                }
                else
                {
                    lines[(int) FixedLdtLines.LeoLength] = (leoLength*1000).ToString("0");
                    lines[(int) FixedLdtLines.LeoWidth] = (leoWidth*1000).ToString("0");
                }
            }
            else
            {
                if (!useModelLeoSize && leoLength != 0 && leoWidth != 0)
                {
                    lines[(int) FixedLdtLines.CaseLength] = (caseLength*1000).ToString("0");
                    lines[(int) FixedLdtLines.CaseWidth] = (caseWidth*1000).ToString("0");
                    if (isRound == 1 && caseHeight == 0)
                    {
                        lines[(int) FixedLdtLines.CaseHeight] = (caseLength*1000).ToString("0");
                    }
                    else
                    {
                        lines[(int) FixedLdtLines.CaseHeight] = (caseHeight*1000).ToString("0");
                    }

                    if (leoIsRound == 1)
                    {
                        lines[(int) FixedLdtLines.LeoLength] = (leoLength*1000).ToString("0");
                        lines[(int) FixedLdtLines.LeoWidth] = (0).ToString("0");
                    }
                    else
                    {
                        lines[(int) FixedLdtLines.LeoLength] = (leoLength*1000).ToString("0");
                        lines[(int) FixedLdtLines.LeoWidth] = (leoWidth*1000).ToString("0");
                    }
                }
                else
                {
                    double modelCaseLength = 0;
                    double modelCaseWidth = 0;
                    double modelCaseHeight = 0;
                    double modelLeoLength = 0;
                    double modelLeoWidth = 0;

                    if (GetCaseAndLeoFromModel(ref modelCaseLength, ref modelCaseWidth, ref modelCaseHeight,
                        ref modelLeoLength, ref modelLeoWidth, wallmount, rotateIES))
                    {
                        lines[(int) FixedLdtLines.CaseLength] = (modelCaseLength*1000).ToString("0");
                        lines[(int) FixedLdtLines.CaseWidth] = (modelCaseWidth*1000).ToString("0");
                        lines[(int) FixedLdtLines.CaseHeight] = (modelCaseHeight*1000).ToString("0");
                        if (modelLeoWidth == 0 || modelLeoLength == 0)
                            if (leoIsRound == 1)
                            {
                                lines[(int) FixedLdtLines.LeoLength] = (leoLength*1000).ToString("0");
                                lines[(int) FixedLdtLines.LeoWidth] = (0).ToString("0");
                            }
                            else
                            {
                                lines[(int) FixedLdtLines.LeoLength] = (leoLength*1000).ToString("0");
                                lines[(int) FixedLdtLines.LeoWidth] = (leoWidth*1000).ToString("0");
                            }
                        else
                        {
                            if (leoIsRound == 1)
                            {
                                lines[(int) FixedLdtLines.LeoLength] = (modelLeoLength*1000).ToString("0");
                                lines[(int) FixedLdtLines.LeoWidth] = (0).ToString("0");
                            }
                            else
                            {
                                lines[(int) FixedLdtLines.LeoLength] = (modelLeoLength*1000).ToString("0");
                                lines[(int) FixedLdtLines.LeoWidth] = (modelLeoWidth*1000).ToString("0");
                            }
                        }
                    }
                }
            }

            lines[(int) FixedLdtLines.C0] = (c0*1000).ToString("0");
            lines[(int) FixedLdtLines.C90] = (c90*1000).ToString("0");
            lines[(int) FixedLdtLines.C180] = (c180*1000).ToString("0");
            lines[(int) FixedLdtLines.C270] = (c270*1000).ToString("0");
            if (lamps != null)
            {
                // The count of lamp sets on the NumberLamps line decides how many six-line blocks
                // are cut out.
                var nrLamps = Convert.ToInt32(lines[(int) FixedLdtLines.NumberLamps].Trim());
                var toSkip = lines.GetRange((int) FixedLdtLines.NumberLamps + 1, nrLamps*6);
                lines.RemoveRange((int) FixedLdtLines.NumberLamps + 1,
                    nrLamps*6); // 6 Zeilen pro Lampe. Wird später überschrieben. Bin zu faul, um eine genauere Zuordnung vorzunehmen...

                //parse K-Values to double array; assuming exactly one Cplane-Value per CLine
                for (int k = 0; k < nrCPlanes; k++)
                {
                    PhotometricConverter.ParseToDouble(lines[k + (int) FixedLdtLines.NumberLamps + 11], out cPlaneValues[k]);                      
                }

                var indData = 0;
                foreach (var lData in lamps)
                {
                    if (lData.Lamp != null && lData.Equip != null)
                    {
                        // Blocks are inserted at offsets of indData * 6, so the lamps keep their
                        // list order. Absolute photometry writes -1 as the lamp count.
                        lines.Insert((int) FixedLdtLines.NumberLamps + 1 + indData*6,
                            isAbsolutePhotometry ? "-1" : lData.Equip.NoLamps.ToString("0"));
                        lines.Insert((int) FixedLdtLines.NumberLamps + 2 + indData*6, lData.Lamp.GetName(0));
                        lines.Insert((int) FixedLdtLines.NumberLamps + 3 + indData*6,
                            (lData.Lamp.LampData.CorrectionFactor*lData.Equip.NoLamps*lData.Lamp.LampData.Flux)
                                .ToString("0"));
                        lines.Insert((int) FixedLdtLines.NumberLamps + 4 + indData*6, lData.Lamp.GetLampColor(0));
                        lines.Insert((int) FixedLdtLines.NumberLamps + 5 + indData*6,
                            lData.Lamp.LampData.ColorIndex.ToString("0"));
                        // Load is written with the invariant culture and at most three decimals,
                        // so 12.5 stays "12.5" under any system culture.
                        lines.Insert((int) FixedLdtLines.NumberLamps + 6 + indData*6,
                            lData.Equip.TotalLoad.ToString("#0.###", CultureInfo.InvariantCulture)); //cut Load in Watt to meet FIE-Norm
                        indData++;
                    }
                }

                if (indData != 0)
                {
                    lines[(int) FixedLdtLines.NumberLamps] = indData.ToString("0");
                }
                else
                {
                    lines[(int) FixedLdtLines.NumberLamps] = nrLamps.ToString("0"); //Assume standard "no-four" case
                    lines.InsertRange((int) FixedLdtLines.NumberLamps + 1, toSkip);
                }

                // Absolute photometry is always reported as a single lamp set, whatever was
                // rebuilt above.
                if (isAbsolutePhotometry)
                {
                    lines[(int)FixedLdtLines.NumberLamps] = "1";
                }
            }

            //Compare DeltaC to DistanceCPlanes and the K-Values
            var deltaCValue = CalculateDeltaC(cPlaneValues);
            // The spacing line is replaced only when CalculateDeltaC returns a value other than -1
            // that differs from the stored one.
            double distanceCPlanes;
            PhotometricConverter.ParseToDouble(lines[(int) FixedLdtLines.DistanceCPlanes], out distanceCPlanes);
            if (distanceCPlanes != deltaCValue && deltaCValue != -1)
            {
                lines[(int) FixedLdtLines.DistanceCPlanes] = deltaCValue.ToString("#0.###",CultureInfo.InvariantCulture);
            }

            string ldtFilePath = GetFilePath(targetDir, targetFileName);

            // For a fixed set of manufacturer names compared in lower case, ManufDependentTools
            // reshapes the file name inside the path.
            if (manufName.ToLower().Equals("evrivio"))
            {
                ManufDependentTools mdt = new ManufDependentTools();
                ldtFilePath = mdt.GenerateEvrivioFileNameInPath(ldtFilePath, lamps, artNo);
            }
            else if (manufName.ToLower().Equals("dormetra") 
                || manufName.ToLower().Equals("drarovio") 
                || manufName.ToLower().Equals("drarovio_urpbanlighting") 
                || manufName.ToLower().Equals("prisma") 
                || manufName.ToLower().Equals("prisma_architectural"))
            {
                ManufDependentTools mdt = new ManufDependentTools();
                ldtFilePath = mdt.GenerateDormetraFileNameInPath(ldtFilePath, artNo, manufName);
            }

            // WriteAllLines adds a line break after every line, including the last. Success is
            // judged only by the file existing.
            File.WriteAllLines(ldtFilePath, lines.ToArray(), Encoding.ASCII);

            return File.Exists(ldtFilePath);
        }

        /// <summary>
        /// Trailing backslashes are trimmed unless targetDir is a drive root, where the separator
        /// must stay for Path.Combine.
        /// </summary>
        private static String GetFilePath(string targetDir, string targetFileName)
        {
            string file;
            if (Path.GetPathRoot(targetDir) != targetDir)
                file = Path.Combine(targetDir.TrimEnd('\\'), targetFileName);
            else file = Path.Combine(targetDir, targetFileName);
            if (file.Length > 248)
            // if the targetdir has max length (80 chars) and the targetFileName has max length as well ( (120-5) [max_file_path = 240] - 80 [maxlength targetDir] - 1 ['\\'] - 4 [.ies / .ldt] ) = 30         
            {
                // The name keeps its first 244 - targetDir.Length characters plus its last four,
                // preserving ".ldt" or ".ies". Example: a 100-character folder keeps the first 144
                // characters of the name.
                targetFileName = targetFileName.Substring(0, 244 - targetDir.Length) + targetFileName.Substring(targetFileName.Length - 4, 4);
                // 244 are 248 - 4, so that there is some extra space (in case the path itself calculation is wrong)
                // there should be the file extension .ies or .ldt preserved (substring with length 4)
                if (Path.GetPathRoot(targetDir) != targetDir)
                    file = Path.Combine(targetDir.TrimEnd('\\'), targetFileName);
                else file = Path.Combine(targetDir, targetFileName);
            }
            return file;
        }

        /// <summary>
        /// Rewrites an IES source: a fresh header, lamp keyword lines, values rescaled to the lamp
        /// data, the lamp-count, lumen and wattage fields, and sizes in meters. It returns false
        /// for non-IES input and otherwise reports whether the file exists.
        /// </summary>
        private static bool WritePhotometryToIES(Structure.File ldc, double leoLength, double leowidth, double cHeight,
            double isRound, string manufName, string artName, string artNo, string targetFileName,
            string targetDir, List<Structure.LampData> lamps, bool hasModel, string description, bool rotateIes, bool wallmount, bool useModelLeoSize, int noLamps, bool convertedAndValuesAdapted)
        {
            if (TestPhotometry(ldc) != PhotometryType.IES) return false;
            var photometryIesTools = new PhotometricIESFunctions();
            
            var content = Encoding.ASCII.GetString(ldc.BinaryContent);

            var normalizedContent = content.Replace("\r\n", "\n").Replace("\r", "\n");

            List<string> lines = new List<string>(normalizedContent.Split('\n'));
            // Tabs become spaces, lines are trimmed and blank lines dropped, so the TILT position
            // and token counts below do not depend on the source's whitespace.
            lines = TrimLdcLines(lines);

            artName = artName.Replace("\n", "");
            manufName = manufName ?? string.Empty;
            // Position of the TILT line before any header line is removed. The loop below compares
            // against it by counting visited lines, not list indices.
            var positionTilt = lines.FindIndex(TiltLineFinder);

            // The first line always declares LM-63-2002, whatever the source header said, followed
            // by an export note and the manufacturer, catalog and luminaire tags from the
            // arguments.
            var result = new List<string>
                {"IESNA:LM-63-2002", 
                 string.Format("[OTHER] Exported by Lumora photometric export module version: {0}", GetFileVersion(Assembly.GetExecutingAssembly().Location)),
                 string.Format("[MANUFAC] {0}", manufName),
                 string.Format("[LUMCAT] {0}", artNo),
                 string.Format("[LUMINAIRE] {0}", artName)
                };

            var lampLines = new List<string>();
            var index = 0;
            var indexLines = 0;

            bool foundDate = false;

            // index is the position in the shrinking list, and indexLines counts how many original
            // lines have been passed. Removed keyword lines do not advance either, so the next
            // line moves into the same index.
            while (indexLines < positionTilt) //Abarbeitung der Lines vor dem Tiltschlüsselwort
            {
                if (indexLines == 0)
                {
                    lines.RemoveAt(index);
                    indexLines++;
                }
                else if (lines[index].StartsWith("[MANUFAC]", StringComparison.CurrentCultureIgnoreCase) ||
                         lines[index].StartsWith("[LUMCAT]", StringComparison.CurrentCultureIgnoreCase) ||
                         lines[index].StartsWith("[LUMINAIRE]", StringComparison.CurrentCultureIgnoreCase))
                {
                    lines.RemoveAt(index);
                }
                else if (lines[index].StartsWith("[LAMP]", StringComparison.CurrentCultureIgnoreCase) ||
                         lines[index].StartsWith("[LAMPCAT]", StringComparison.CurrentCultureIgnoreCase))
                {
                    lampLines.Add(lines[index]);
                    lines.RemoveAt(index);
                }
                else if (lines[index].StartsWith("[DATE]", StringComparison.CurrentCultureIgnoreCase))
                {
                    lines[index] = lines[index].ToUpper();
                    lines[index] = lines[index].Replace("[DATE]", "[ISSUEDATE]");
                    foundDate = true;
                }
                else
                {
                    index++;
                    indexLines++;
                }
            }

            // Adds an issue date of today, formatted as day, abbreviated month and year in the
            // invariant culture, when the source had none.
            if (!foundDate) result.Add(String.Format("[ISSUEDATE] {0}", DateTime.Today.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)));

            lines.InsertRange(0, result);

            // A lamp name lacking a number followed by "W" or "lm" gets the lamp's power or flux
            // appended. Example: "LED 4000K" with 12 W and 1500 lm becomes "LED 4000K 12W 1500lm".
            Regex wattRegex = new Regex(@"\d+W", RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
            Regex lumenRegex = new Regex(@"\d+lm", RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);
            var multipleLampsWritten = false;
            double lumPerLamp = 0;
            double fullLoad = 0;
            int lampsNumber = 0;
            List<string> tmpLines = new List<string>();
            foreach (Structure.LampData lamp in lamps)
            {
                if (lamp.Lamp != null && lamp.Equip != null)
                {
                    string lampLineString = lamp.Lamp.GetName(0);

                    // The first lamp gets [LAMPCAT] and [LAMP]; each further lamp gets the [MORE]
                    // variants.
                    if (multipleLampsWritten)
                        tmpLines.Add("[MORE] LAMPCAT: " + lampLineString);
                    else
                        tmpLines.Add("[LAMPCAT] " + lampLineString);

                    if (!wattRegex.IsMatch(lampLineString))
                        lampLineString = lampLineString + " " + lamp.Lamp.LampData.Power.ToString() + "W";
                    if (!lumenRegex.IsMatch(lampLineString))
                        lampLineString = lampLineString + " " + lamp.Lamp.LampData.Flux.ToString() + "lm";
                    if (multipleLampsWritten)
                        tmpLines.Add("[MORE] LAMP: " + lampLineString);
                    else
                        tmpLines.Add("[LAMP] " + lampLineString);

                    // Load and lamp count always come from the first entry of lamps, whichever
                    // lamp is being processed.
                    fullLoad = lamps[0].Equip.TotalLoad;
                    lampsNumber = lamps[0].Equip.NoLamps;
                    multipleLampsWritten = true;
                }

            }
            // Example: NoLamps 2, correction factor 0.9 and flux 1000 give 1800 here, and dividing
            // by the same count below gives 900 lumens per lamp.
            if (lampsNumber > 0)
                lumPerLamp = lamps[0].Equip.NoLamps * (lamps[0].Lamp.LampData.CorrectionFactor * lamps[0].Lamp.LampData.Flux);

            // Lamp keyword lines taken from the source are restored only when no lamp data
            // produced new ones.
            lines.InsertRange(index - 1, tmpLines.Count > 0 ? tmpLines : lampLines);

            double lumPerLampModified = lampsNumber > 0 ? lumPerLamp / lampsNumber : 0; // wenn Energiesparlampe mit Trafo 10 W vs 12 W

            //Neuberechnung der Werte (hier: alles durch Anzahl Lichtpunkte teilen) 
            if (!convertedAndValuesAdapted && lampsNumber > 0)
            {
                lines = CalculateNewValues(lumPerLampModified, lines, noLamps);
            }

            string lumensInIesString = lumPerLampModified.ToString("#0.###", CultureInfo.InvariantCulture);

            // Absolute photometry writes -1 lumens per lamp, overriding the computed value.
            using (AbsolutePhotometryTools absolutePhotometryTools = new AbsolutePhotometryTools())
            {
                if (absolutePhotometryTools.IsLDCFileAbsolute(ldc.BinaryContent))
                {
                    lumensInIesString = "-1";
                }
            }

            // Width and length are passed in swapped order to DoIESDimensions, so its final swap
            // branch puts them into IES order.
            DoIESDimensions(ref leowidth, ref leoLength, ref cHeight, isRound, rotateIes);

            positionTilt = lines.FindIndex(TiltLineFinder);
            int zeilenNummer;

            // TILT=INCLUDE is followed by four tilt data lines, so the first data line sits five
            // lines after TILT; otherwise it is the next line.
            if (string.Compare("TILT=INCLUDE", lines[positionTilt], true) == 0)
                zeilenNummer = positionTilt + 5;
            else
                zeilenNummer = positionTilt + 1;

            //Entfernen der Tabs aus dem LDC
            for (int i = 0; i < lines.Count; i++)
            {
                lines[i] = lines[i].Replace("\t", " ");
            }

            string[] zeile = lines[zeilenNummer].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // Fewer than 13 tokens: the helper is asked for the line; a line that is still short
            // may be split over two lines, which are merged next.
            if (zeile == null || zeile.Length < 13)
            {
                photometryIesTools.GetMultipleUseLine(lines, out zeile);
            }

            if (zeile.Length > 1) 
            {
                if (zeile.Length < 13) //bei E14-E27 | E30 merken, dass es historisch gewachsen teilweise auf zwei Zeilen steht...
                {
                    string[] zeile2 = lines[zeilenNummer + 1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    // Only an exact total of 13 tokens merges the two lines, and the second one is
                    // then removed so it is not written twice.
                    if (zeile.Length + zeile2.Length == 13)
                    {
                        string[] zeile3 = new string[13];
                        int indexer = 0;
                        foreach (var zeilin in zeile)
                        {
                            zeile3[indexer] = zeilin;
                            indexer++;
                        }
                        foreach (var zeilin in zeile2)
                        {
                            zeile3[indexer] = zeilin;
                            indexer++;
                        }
                        zeile = zeile3;
                        lines.RemoveAt(zeilenNummer + 1);
                    }
                }

                if (tmpLines.Count > 0) //nur für Mehrfachlampen
                {
                    zeile[(int)MultipleUseLinePos.NrLamps] = lampsNumber.ToString("0", CultureInfo.InvariantCulture);
                    zeile[(int)MultipleUseLinePos.LumenPerLamp] = lumensInIesString;
                    zeile[(int)MultipleUseLinePos.Wattage] = fullLoad.ToString("#0.###",CultureInfo.InvariantCulture);
                }

                if (!hasModel)
                {
                    // Units type 2 means meters in LM-63, matching the meter values written into
                    // the size fields.
                    zeile[(int)MultipleUseLinePos.UnitsType] = 2.ToString("0");
                    zeile[(int)MultipleUseLinePos.Width] = leowidth.ToString("#0.###",CultureInfo.InvariantCulture);
                    zeile[(int)MultipleUseLinePos.Length] = leoLength.ToString("#0.###",CultureInfo.InvariantCulture);
                    zeile[(int)MultipleUseLinePos.Height] = cHeight.ToString("#0.###",CultureInfo.InvariantCulture);
                }
                else
                {
                    if (!useModelLeoSize && leowidth != 0 && leoLength != 0)
                    {
                        zeile[(int)MultipleUseLinePos.UnitsType] = 2.ToString("0");
                        zeile[(int)MultipleUseLinePos.Width] = leowidth.ToString("#0.###",CultureInfo.InvariantCulture);
                        zeile[(int)MultipleUseLinePos.Length] = leoLength.ToString("#0.###",CultureInfo.InvariantCulture);
                        zeile[(int)MultipleUseLinePos.Height] = cHeight.ToString("#0.###",CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        double modelCaseLength = 0;
                        double modelCaseWidth = 0;
                        double modelCaseHeight = 0;
                        double modelLeoLength = 0;
                        double modelLeoWidth = 0;

                        // The model sizes go through the same sign and swap rules. If either model
                        // LEO size is 0, the explicit sizes are written instead, and the height is
                        // the C-plane height in both cases.
                        if (GetCaseAndLeoFromModel(ref modelCaseLength, ref modelCaseWidth, ref modelCaseHeight,
                            ref modelLeoLength, ref modelLeoWidth, wallmount, rotateIes))
                        {
                            DoIESDimensions(ref modelLeoWidth, ref modelLeoLength, ref modelCaseHeight, isRound,
                                rotateIes);
                            zeile[(int)MultipleUseLinePos.UnitsType] = 2.ToString("0");
                            if (modelLeoWidth == 0 || modelLeoLength == 0)
                            {
                                zeile[(int)MultipleUseLinePos.Width] = leowidth.ToString("#0.###",CultureInfo.InvariantCulture);
                                zeile[(int)MultipleUseLinePos.Length] = leoLength.ToString("#0.###",CultureInfo.InvariantCulture);
                                zeile[(int)MultipleUseLinePos.Height] =
                                    cHeight.ToString("#0.###",CultureInfo.InvariantCulture);

                            }
                            else
                            {
                                zeile[(int)MultipleUseLinePos.Width] = modelLeoWidth.ToString("#0.###",CultureInfo.InvariantCulture);
                                zeile[(int)MultipleUseLinePos.Length] = modelLeoLength.ToString("#0.###",CultureInfo.InvariantCulture);
                                zeile[(int)MultipleUseLinePos.Height] =
                                    cHeight.ToString("#0.###",CultureInfo.InvariantCulture);

                            }
                        }
                    }
                }
                //Entfernen der Wiederholungszeilen
                photometryIesTools.RemoveMultipleUseLine(ref lines);

                // The 13 values are written back as the usual LM-63 two-line layout: ten values,
                // then ballast factor, reserved value and wattage.
                string[] first10 = new string[10];
                string[] last3 = new string[3];
                int index3Line = 0;
                for (int i = 0; i < zeile.Length; i++)
                {
                    if (i < 10)
                    {
                        first10[i] = zeile[i];
                    }
                    else if (i >= 10 && i < 13)
                    {
                        last3[index3Line++] = zeile[i];
                    }
                }

                lines[zeilenNummer] = string.Join(" ", first10);
                lines.Insert(zeilenNummer + 1, string.Join(" ", last3));

            }
            else 
            {
                zeilenNummer = (zeilenNummer - 1);

                if (tmpLines.Count > 0) //nur für Mehrfachlampen
                {
                    lines[zeilenNummer + (int)FixedIESLinesAfterTILT.NrLamps] = lampsNumber.ToString("0",CultureInfo.InvariantCulture);
                    lines[zeilenNummer + (int)FixedIESLinesAfterTILT.LumenPerLamp] = lumensInIesString;
                    lines[zeilenNummer + (int)FixedIESLinesAfterTILT.Wattage] = fullLoad.ToString("#0.###", CultureInfo.InvariantCulture);
                }
                if (!hasModel)
                {

                    lines[zeilenNummer + (int)FixedIESLinesAfterTILT.UnitsType] = 2.ToString("0");
                    lines[zeilenNummer + (int)FixedIESLinesAfterTILT.Width] = leowidth.ToString("#0.###",CultureInfo.InvariantCulture);
                    lines[zeilenNummer + (int)FixedIESLinesAfterTILT.Length] = leoLength.ToString("#0.###",CultureInfo.InvariantCulture);
                    lines[zeilenNummer + (int)FixedIESLinesAfterTILT.Height] = cHeight.ToString("#0.###",CultureInfo.InvariantCulture);

                }
                else
                {
                    if (!useModelLeoSize && leowidth != 0 && leoLength != 0)
                    {
                        lines[zeilenNummer + (int)FixedIESLinesAfterTILT.UnitsType] = 2.ToString("0");
                        lines[zeilenNummer + (int)FixedIESLinesAfterTILT.Width] = leowidth.ToString("#0.###",CultureInfo.InvariantCulture);
                        lines[zeilenNummer + (int)FixedIESLinesAfterTILT.Length] = leoLength.ToString("#0.###",CultureInfo.InvariantCulture);
                        lines[zeilenNummer + (int)FixedIESLinesAfterTILT.Height] = cHeight.ToString("#0.###",CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        double modelCaseLength = 0;
                        double modelCaseWidth = 0;
                        double modelCaseHeight = 0;
                        double modelLeoLength = 0;
                        double modelLeoWidth = 0;

                        if (GetCaseAndLeoFromModel(ref modelCaseLength, ref modelCaseWidth, ref modelCaseHeight,
                            ref modelLeoLength, ref modelLeoWidth, wallmount, rotateIes))
                        {
                            DoIESDimensions(ref modelLeoWidth, ref modelLeoLength, ref modelCaseHeight, isRound,
                                rotateIes);
                            lines[zeilenNummer + (int)FixedIESLinesAfterTILT.UnitsType] = 2.ToString("0");
                            if (modelLeoWidth == 0 || modelLeoLength == 0)
                            {
                                lines[zeilenNummer + (int)FixedIESLinesAfterTILT.Width] = leowidth.ToString("#0.###", CultureInfo.InvariantCulture);
                                lines[zeilenNummer + (int)FixedIESLinesAfterTILT.Length] = leoLength.ToString("#0.###", CultureInfo.InvariantCulture);
                                lines[zeilenNummer + (int)FixedIESLinesAfterTILT.Height] = cHeight.ToString("#0.###", CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                lines[zeilenNummer + (int)FixedIESLinesAfterTILT.Width] = modelLeoWidth.ToString("#0.###",CultureInfo.InvariantCulture);
                                lines[zeilenNummer + (int)FixedIESLinesAfterTILT.Length] = modelLeoLength.ToString("#0.###",CultureInfo.InvariantCulture);
                                lines[zeilenNummer + (int)FixedIESLinesAfterTILT.Height] = cHeight.ToString("#0.###", CultureInfo.InvariantCulture);

                            }
                        }
                    }
                }
            }


            if (!targetFileName.EndsWith(".ies", StringComparison.CurrentCultureIgnoreCase))
                targetFileName += ".ies";
            // Same length cap and manufacturer-dependent naming as the LDT writer, so both formats
            // end up with matching names.
            var iesFilePath = GetFilePath(targetDir, targetFileName);
            if (manufName.ToLower().Equals("evrivio"))
            {
                var mdt = new ManufDependentTools();
                iesFilePath = mdt.GenerateEvrivioFileNameInPath(iesFilePath, lamps,artNo);
            }
            else if (manufName.ToLower().Equals("dormetra")
                || manufName.ToLower().Equals("drarovio")
                || manufName.ToLower().Equals("drarovio_urpbanlighting")
                || manufName.ToLower().Equals("prisma")
                || manufName.ToLower().Equals("prisma_architectural"))
            {
                var mdt = new ManufDependentTools();
                iesFilePath = mdt.GenerateDormetraFileNameInPath(iesFilePath, artNo, manufName);
            }
            File.WriteAllLines(iesFilePath, lines.ToArray(), Encoding.ASCII);

            return File.Exists(iesFilePath);
        }

        /// <summary>
        /// Example: "\t12  34 \t" becomes "12  34"; inner double spaces stay, and whitespace-only
        /// lines are removed.
        /// </summary>
        private static List<string> TrimLdcLines(List<string> ldcLines)
        {
            return ldcLines.Select(x => x.Replace("\t", " "))
                .Select(ldcLine => ldcLine.Trim())
                .Where(ldcLine => !string.IsNullOrWhiteSpace(ldcLine)).ToList();
        }

        /// <summary>
        /// Rescales the candela values so they match the lamp data: new = old / oldLumen /
        /// lampsNumber * lumenPerLamp * noLamps. Example: 100 with source 1000 lm and one lamp,
        /// target 900 lm and noLamps 2 becomes 180. Any parse failure returns the unchanged input.
        /// </summary>
        private static List<string> CalculateNewValues(double lumenPerLamp, List<string> ldcLines, int noLamps = 0)
        {
            var recalcFailed = false;
            var output = new List<string>(ldcLines); // Kopie
            var photometryIesTools = new PhotometricIESFunctions();

            double oldLumen = photometryIesTools.GetLampLumen(ldcLines);
            int lampsNumber = photometryIesTools.GetNumberOfLamps(ldcLines);

            // A negative source lumen value (absolute photometry uses -1) leaves the values
            // untouched.
            if (oldLumen < 0)
                return ldcLines;

            // A difference of at most 5 lumens with the same lamp count is treated as no change.
            if (Math.Abs(lumenPerLamp - oldLumen) <= 5 && noLamps == lampsNumber)
                return ldcLines; // if there is no need in calculating, return the default values


            Dictionary<int, List<string>> dictOfValues;
            photometryIesTools.CreateDictonairyOfValues(ldcLines, out dictOfValues);

            if (dictOfValues == null)
                return ldcLines;

            int startingValueIndex = photometryIesTools.GetValuesStartIndex(ldcLines);

            // The value block is cut off at its start index and rebuilt from the dictionary, one
            // output line per entry, using keys 0 to Count - 1.
            output.RemoveRange(startingValueIndex, ldcLines.Count - startingValueIndex);

            int i = 0;
            double result;
            for (; i < dictOfValues.Count; i++)
            {
                List<string> valuesList = dictOfValues[i];

                int j = 0;
                for (; j < valuesList.Count; j++)
                {
                    if (!PhotometricConverter.ParseToDouble(valuesList[j], out result))
                    {
                        recalcFailed = true;
                        break;
                    }

                    double newValue = (result / oldLumen) / lampsNumber * lumenPerLamp * noLamps;
                    valuesList[j] = newValue.ToString("#0.###", CultureInfo.InvariantCulture);
                }

                if (recalcFailed)
                {
                    break;
                }

                string tmpString = valuesList.Select(x => Convert.ToDouble(x, CultureInfo.InvariantCulture))
                    .Select(x => x.ToString("#0.###", CultureInfo.InvariantCulture))
                    .Aggregate((str, next) => str + " " + next);

                output.Add(tmpString);
            }

            if (!recalcFailed)
                return output;
            return ldcLines;
        }

        /// <summary>
        /// Reads case and first-LEO sizes from the model stored in modelInf. M4D uses the first
        /// data item that has LEOs, undoing 90-degree rotations by swapping axes; M3D uses the
        /// model size and its first LEO. No model, or an M4D without LEOs, gives false.
        /// </summary>
        private static bool GetModelDimensions(ref double caseX, ref double caseY, ref double caseZ,
            ref double leoX, ref double leoY, ref double leoZ)
        {
            if (modelInf.Type == 0) //M4D
            {
                M4dDescr m4d = new M4dDescr();
                m4d.LoadFile(modelInf.Content);
                if (m4d.DataItems != null)
                {
                    for (int index = 0; index < m4d.DataItems.Count; index++)
                    {
                        if (m4d.DataItems[index].Leos != null)
                        {
                            if (m4d.DataItems[index].Leos.Count > 0)
                            {
                                caseX = m4d.DataItems[index].Size.X;
                                caseY = m4d.DataItems[index].Size.Y;
                                caseZ = m4d.DataItems[index].Size.Z;
                                int leoBasicOrientation = Convert.ToInt32(m4d.DataItems[index].Leos[0].Rotation.Z);
                                int caseDimentionLocalK = Convert.ToInt32(m4d.DataItems[index].Rotation.Z);
                                int caseDimentionLocalJ = Convert.ToInt32(m4d.DataItems[index].Rotation.Y);
                                int caseDimentionLocalI = Convert.ToInt32(m4d.DataItems[index].Rotation.X);

                                double tempOne;
                                // Example: Z rotation 90 with size (0.2, 0.6, 0.1) swaps X and Y
                                // to give (0.6, 0.2, 0.1). X or Y rotations of 90 swap Y and Z.
                                if (caseDimentionLocalK % 180 == 90)
                                {
                                    tempOne = caseX;
                                    caseX = caseY;
                                    caseY = tempOne;
                                }
                                if (caseDimentionLocalI % 180 == 90)
                                {
                                    tempOne = caseY;
                                    caseY = caseZ;
                                    caseZ = tempOne;
                                }
                                if (caseDimentionLocalJ % 180 == 90)
                                {
                                    tempOne = caseY;
                                    caseY = caseZ;
                                    caseZ = tempOne;
                                }

                                // When the case is turned a quarter and the LEO's own Z rotation
                                // is 0 or 180, the LEO's X and Y are swapped to follow the case;
                                // otherwise they are taken as stored.
                                if ((caseDimentionLocalK == 90) || (caseDimentionLocalK == 270)
                                    || (caseDimentionLocalK == -90) || (caseDimentionLocalK == -270))
                                {
                                    if ((leoBasicOrientation == 0) || (leoBasicOrientation == 180)
                                        || (leoBasicOrientation == -180))

                                    {
                                        leoX = m4d.DataItems[index].Leos[0].Size.Y;
                                        leoY = m4d.DataItems[index].Leos[0].Size.X;
                                        leoZ = m4d.DataItems[index].Leos[0].Size.Z;
                                    }
                                    else
                                    {
                                        leoX = m4d.DataItems[index].Leos[0].Size.X;
                                        leoY = m4d.DataItems[index].Leos[0].Size.Y;
                                        leoZ = m4d.DataItems[index].Leos[0].Size.Z;
                                    }
                                }
                                else
                                {
                                    leoX = m4d.DataItems[index].Leos[0].Size.X;
                                    leoY = m4d.DataItems[index].Leos[0].Size.Y;
                                    leoZ = m4d.DataItems[index].Leos[0].Size.Z;
                                }

                                return true;
                            }
                        }
                    }
                }

                return false;

            }
            if (modelInf.Type == 1) //M3D
            {
                M3dDescr m3d = new M3dDescr();
                m3d.LoadM3d(modelInf.Content);
                caseX = m3d.Size.X;
                caseY = m3d.Size.Y;
                caseZ = m3d.Size.Z;
                if ((m3d.Leos != null) && (m3d.Leos.Count > 0))
                {
                    leoX = m3d.Leos[0].Size.X;
                    leoY = m3d.Leos[0].Size.Y;
                    leoZ = m3d.Leos[0].Size.Z;
                }
                // Returns true even without LEOs; the LEO sizes then keep the caller's initial 0,
                // and the writers fall back to the explicit sizes.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the model axes to case sizes the same way FillDiValues does (Y length, X width, Z
        /// height) and always reports Y as the length axis.
        /// </summary>
        private static String FillModelCaseValues(double x, double y, double z, ref double caseLength, ref double caseHeight,
            ref double caseWidth, bool wallMount)
        {
            caseLength = y;
            caseWidth = x;
            caseHeight = z;

            return "Y";
        }
        /// <summary>
        /// Mirrors FillLeoValues for model sizes: the axis picks length and width, then any size
        /// still 0 falls back to Z, X and Y. Example: axis "Y" with (0.1, 0.6, 0) gives length 0.6
        /// and width 0.1.
        /// </summary>
        private static void FillModelLeoValues(string length, bool rotateIes, ref double leoLength, ref double leoWidth, double x, double y, double z)
        {
            if (length == "Y")
            {
                leoLength = y;
                leoWidth = x == 0 ? z : x;
            }
            else if (length == "X")
            {
                leoLength = x;
                leoWidth = y == 0 ? z : y;
            }
            else if (length == "Z")
            {
                leoLength = z;
                leoWidth = x == 0 ? y : x;
            }

            if (leoLength == 0)
            {
                if (((z != 0) && (leoWidth != z)) ||
                    ((z != 0) && ((z == y) || (z == x))))
                {
                    leoLength = z;
                }
                else if (((x != 0) && (leoWidth != x)) ||
                         ((x != 0) && ((x == y) || (x == z))))
                {
                    leoLength = x;
                }
                else
                {
                    leoLength = y;
                }
            }

            if (leoWidth == 0)
            {
                if (((z != 0) && (leoLength != z)) ||
                    ((z != 0) && ((z == y) || (z == x))))
                {
                    leoWidth = z;
                }
                else if (((x != 0) && (leoLength != x)) ||
                         ((x != 0) && ((x == y) || (x == z))))
                {
                    leoWidth = x;
                }
                else
                {
                    leoWidth = y;
                }
            }

            if (rotateIes)
            {
                double tmp = leoLength;
                leoLength = leoWidth;
                leoWidth = tmp;
            }
        }

        /// <summary>
        /// Any exception from the model libraries becomes false, and the writers then leave the
        /// source's size lines unchanged.
        /// </summary>
        private static bool GetCaseAndLeoFromModel(ref double caseLength, ref double caseWidth, ref double caseHeigth,
            ref double leoLength, ref double leoWidth, bool wallmount, bool rotateIes)
        {
            try
            {
                var modelCaseX = 0.0;
                var modelCaseY = 0.0;
                var modelCaseZ = 0.0;
                var modelLeoX = 0.0;
                var modelLeoY = 0.0;
                var modelLeoZ = 0.0;
                string length = "";

                if (!GetModelDimensions(ref modelCaseX, ref modelCaseY, ref modelCaseZ, ref modelLeoX, ref modelLeoY, ref modelLeoZ))
                    return false;

                length = FillModelCaseValues(modelCaseX, modelCaseY, modelCaseZ, ref caseLength, ref caseHeigth, ref caseWidth, wallmount);

                FillModelLeoValues(length, rotateIes, ref leoLength, ref leoWidth, 
                    modelLeoX ,modelLeoY ,modelLeoZ);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// C-plane spacing from the parsed angles: the third minus the second when there are more
        /// than two, the single angle when there is one, and -1 for none or two. Example: 0, 15, 30
        /// gives 15.
        /// </summary>
        private static double CalculateDeltaC(double[] CPlaneValues)
        {
            double deltaC = -1;

            try
            {
                if (CPlaneValues.Length > 2)
                {
                    deltaC = CPlaneValues[2] - CPlaneValues[1];
                }
                else if (CPlaneValues.Length == 1)
                {
                    deltaC = CPlaneValues[0];
                }
            }
            catch
            {
                //falscher nrCPlanes Wert eingegeben bzw. Wert kann nicht berechnet werden
                //-1 für Fehler
            }

            return deltaC;
        }

        /// <summary>
        /// Static model slot written by the export loop per article or data item and read by
        /// GetModelDimensions during writes.
        /// </summary>
        private static modelInformation modelInf = new modelInformation();

        /// <summary>
        /// Type -1 means no model, 0 an M4D and 1 an M3D, and Content holds the model bytes for
        /// that type.
        /// </summary>
        public struct modelInformation
        {
            public short Type; // -1:none; 0:M4D; 1:M3D
            public byte[] Content;
        }
    }
}
