/*
 * Reads a luminaire catalog from an SQLite file into the Structure classes. OpenDBConnection must
 * come before any read, and every read goes through Query, which binds its arguments as @p0, @p1
 * and so on and passes each row to a callback. GetLuminaireUsingFileCache builds an article from
 * the top down: the article row, its data items, their LEOs, each LEO's lamp data, and from those
 * the equipments, lamps and modules. Texts are loaded in all languages and file contents along the
 * way. File rows are cached per instance by file ID, and each caller gets its own File object.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using Mono.Data.Sqlite;

#endregion

namespace Structure
{
    /// <summary>
    ///     Access to a luminaire catalog: an SQLite database made from Catalog.sql.
    /// </summary>
    public class DBA
    {
        /// <summary>
        ///     The lowest DBStructure version of a catalog that this code reads.
        /// </summary>
        public const string MinRequiredDBStructure = "2.5.0";

        private readonly string _dbPath;
        /// <summary>
        /// Keyed by file ID, not by content ID; it lives as long as the instance and is not cleared
        /// by CloseDBConnection.
        /// </summary>
        private readonly Dictionary<int, File> _fileCache = new Dictionary<int, File>();
        private SqliteConnection _connection;

        public DBA(string dbPath)
        {
            _dbPath = dbPath;
        }

        /// <summary>
        /// Closed both before OpenDBConnection and after CloseDBConnection, since the connection is
        /// null then.
        /// </summary>
        public ConnectionState State => _connection?.State ?? ConnectionState.Closed;

        public void OpenDBConnection()
        {
            // FailIfMissing makes Open throw for a missing file instead of creating an empty
            // database.
            _connection = new SqliteConnection("Data Source=" + _dbPath + ";FailIfMissing=True");
            _connection.Open();
        }

        public void CloseDBConnection()
        {
            _connection?.Close();
            _connection = null;
        }

        /// <summary>
        ///     Gets a status value of the catalog, such as "DBStructure"; null when missing, unless throwIfMissing.
        /// </summary>
        public string GetDatabaseStatus(string name, bool throwIfMissing)
        {
            string value = null;
            // If several rows share the name, the last one read wins.
            Query("SELECT Value FROM DatabaseStatus WHERE Name = @p0", r => value = r.GetString(0), name);
            if (value == null && throwIfMissing)
                throw new KeyNotFoundException("No database status " + name);
            return value;
        }

        /// <summary>
        ///     Gets a file by its ID, its content read once and then taken from the cache; null when missing,
        ///     unless throwIfMissing.
        /// </summary>
        public File GetFile(int fileId, bool loadContent, bool throwIfMissing)
        {
            // Each call returns a new File, but its BinaryContent is the cached array itself (or
            // null when loadContent is false). Assigning a new array stays local, while writing
            // into the array would reach later copies.
            File cached;
            if (!_fileCache.TryGetValue(fileId, out cached))
            {
                // The inner join means a file without a FileContents row counts as missing.
                Query("SELECT f.FileName, f.ContentID, c.Content FROM Files f JOIN FileContents c ON c.ID = f.ContentID WHERE f.ID = @p0",
                    r => cached = new File { FileName = r.GetString(0), FileContentID = r.GetInt32(1), BinaryContent = (byte[])r[2] },
                    fileId);
                if (cached == null)
                {
                    if (throwIfMissing) throw new KeyNotFoundException("No file " + fileId);
                    return null;
                }
                // Only found files are cached, so a missing ID is queried again on each call.
                _fileCache[fileId] = cached;
            }
            // a copy: the exporter replaces the content of the files that it converts
            return new File
            {
                FileName = cached.FileName, FileContentID = cached.FileContentID,
                BinaryContent = loadContent ? cached.BinaryContent : null
            };
        }

        /// <summary>
        ///     Gets a text in one language, or in all of them for languageId 0; null when missing, unless throwIfMissing.
        /// </summary>
        public LanguageDependentInformation GetLanguageDependentInformation(int id, int languageId, bool throwIfMissing)
        {
            var info = new LanguageDependentInformation();
            // With languageId 0 the condition @p1 = 0 holds and every language is read; with 3,
            // only language 3 is read. A NULL content is stored as a null entry, so that language
            // still counts as found.
            Query("SELECT LanguageID, Content FROM Texts WHERE ID = @p0 AND (@p1 = 0 OR LanguageID = @p1)",
                r => info.Contents[r.GetInt32(0)] = r.IsDBNull(1) ? null : r.GetString(1), id, languageId);
            if (info.Contents.Count > 0) return info;
            if (throwIfMissing) throw new KeyNotFoundException("No text " + id);
            return null;
        }

        /// <summary>
        ///     Loads an article with its whole structure and the contents of its files. Its texts are loaded in
        ///     every language, so that a caller can fall back to language 0. An unknown ID throws.
        /// </summary>
        public Article GetLuminaireUsingFileCache(int artId, int langId)
        {
            Article article = null;
            // Texts go through Text, which gives null for a dangling text ID; files go through
            // FileOf, which throws for a dangling file ID. A NULL Manufacturer becomes empty.
            Query("SELECT InternalIdentifier, Manufacturer, NameTextID, NumberTextID, DescriptionTextID, DialuxMountingType, M4DFileID FROM Articles WHERE ID = @p0",
                r => article = new Article
                {
                    ID = artId, InternalIdentifier = r.GetString(0), Manufacturer = r.IsDBNull(1) ? string.Empty : r.GetString(1),
                    Name = Text(r, 2), Number = Text(r, 3), Description = Text(r, 4),
                    MountingNode = new MountingNode { DialuxMountingType = r.GetInt32(5) }, M4D = FileOf(r, 6)
                }, artId);
            if (article == null)
                throw new ArgumentException("No article with the ID " + artId, nameof(artId));

            // Data items, and everything below them, come in ID order.
            Query("SELECT ID, Shape3D, SizeX, SizeY, SizeZ, M3DFileID FROM DataItems WHERE ArticleID = @p0 ORDER BY ID",
                r =>
                {
                    var dataItem = new DataItem
                    {
                        Geo = new CaseGeometry
                        {
                            Shape3D = r.GetInt32(1), SizeX = r.GetDouble(2), SizeY = r.GetDouble(3), SizeZ = r.GetDouble(4), M3D = FileOf(r, 5)
                        }
                    };
                    // GetLeos runs its own queries while this reader is still open.
                    dataItem.LEOList.AddRange(GetLeos(r.GetInt32(0)));
                    article.DataItems.Add(dataItem);
                }, artId);
            return article;
        }

        private List<LEO> GetLeos(int dataItemId)
        {
            var leos = new List<LEO>();
            Query("SELECT ID, LDCFileID, OverrideModelGeometry, LampCanOverridePhotometry, Shape2D, GeoShape2D, SizeX, SizeY, SizeZ, " +
                  "HeightC0, HeightC90, HeightC180, HeightC270 FROM LEOs WHERE DataItemID = @p0 ORDER BY ID",
                r => leos.Add(new LEO
                {
                    LightEmittingSurface = new LightEmittingSurface
                    {
                        ID = r.GetInt32(0), LDC = FileOf(r, 1), OverrideModelGeometry = r.GetBoolean(2),
                        LampCanOverridePhotometry = r.GetBoolean(3), Shape2D = r.GetInt32(4),
                        GeoData = new SurfaceGeometry { Shape2D = r.GetInt32(5) },
                        SizeX = r.GetDouble(6), SizeY = r.GetDouble(7), SizeZ = r.GetDouble(8),
                        CHeights = new CHeights
                        {
                            HeightC0 = r.GetDouble(9), HeightC90 = r.GetDouble(10), HeightC180 = r.GetDouble(11), HeightC270 = r.GetDouble(12)
                        }
                    }
                }), dataItemId);

            // Lamp data are read in a second pass, after the LEO reader has closed.
            foreach (var leo in leos)
            {
                // Rows are buffered and resolved only after the reader closes, because
                // GetEquipment, GetLamp and GetModule issue queries of their own.
                var rows = new List<Tuple<bool, int?, int?, int?>>();
                Query("SELECT IsOptional, EquipmentID, LampID, ModuleID FROM LampData WHERE LEOID = @p0 ORDER BY ID",
                    r => rows.Add(Tuple.Create(r.GetBoolean(0), IdOf(r, 1), IdOf(r, 2), IdOf(r, 3))), leo.LightEmittingSurface.ID);
                foreach (var row in rows)
                {
                    // A NULL foreign key leaves that part null. An equipment or lamp ID without a
                    // row also gives null, while GetModule always returns a module, possibly with
                    // no channels or geometries.
                    var lampData = new LampData
                    {
                        Equip = row.Item2.HasValue ? GetEquipment(row.Item2.Value) : null,
                        Lamp = row.Item3.HasValue ? GetLamp(row.Item3.Value) : null,
                        Module = row.Item4.HasValue ? GetModule(row.Item4.Value) : null
                    };
                    // Optional rows are collected; a non-optional row replaces any earlier
                    // LampData.
                    if (row.Item1) leo.LampDataOptionals.Add(lampData);
                    else leo.LampData = lampData;
                }
            }
            return leos;
        }

        /// <summary>
        /// Null for an unknown ID. A photometry file is also added to Files, so it is listed with
        /// the files of the other geometries.
        /// </summary>
        private Equipment GetEquipment(int id)
        {
            Equipment equipment = null;
            Query("SELECT NoLamps, TotalLoad, PhotometryFileID, LampCanOverridePhotometry FROM Equipments WHERE ID = @p0",
                r => equipment = new Equipment
                {
                    ID = id, NoLamps = r.GetInt32(0), TotalLoad = r.GetDouble(1), PhotometryFile = FileOf(r, 2),
                    LampCanOverridePhotometry = r.GetBoolean(3)
                }, id);
            if (equipment?.PhotometryFile != null) equipment.Files.Add(equipment.PhotometryFile);
            return equipment;
        }

        private LampGeometry GetLamp(int id)
        {
            LampGeometry lamp = null;
            Query("SELECT NameTextID, ColorTextID, Flux, CorrectionFactor, ColorIndex, Power, PhotometryFileID FROM Lamps WHERE ID = @p0",
                r => lamp = new LampGeometry
                {
                    ID = id, Name = Text(r, 0), Color = Text(r, 1),
                    LampData = new LampTechnicalData
                    {
                        Flux = r.GetDouble(2), CorrectionFactor = r.GetDouble(3), ColorIndex = r.GetInt32(4), Power = r.GetDouble(5)
                    },
                    PhotometryFile = FileOf(r, 6)
                }, id);
            if (lamp?.PhotometryFile != null) lamp.Files.Add(lamp.PhotometryFile);
            return lamp;
        }

        /// <summary>
        /// Channels are buffered first. Each channel then gets its equipment and then its lamp, in
        /// that order, in Geometries, and either can be null for an unknown ID. The module's own
        /// geometries come from PhotometricGeometries, each with its LDC file.
        /// </summary>
        private Module GetModule(int id)
        {
            var module = new Module();
            var channels = new List<Tuple<int, int>>();
            Query("SELECT EquipmentID, LampID FROM Channels WHERE ModuleID = @p0 ORDER BY ID",
                r => channels.Add(Tuple.Create(r.GetInt32(0), r.GetInt32(1))), id);
            foreach (var channel in channels)
            {
                var c = new Channel();
                c.Geometries.Add(GetEquipment(channel.Item1));
                c.Geometries.Add(GetLamp(channel.Item2));
                module.Channels.Add(c);
            }
            Query("SELECT ID, LDCFileID FROM PhotometricGeometries WHERE ModuleID = @p0 ORDER BY ID",
                r => module.Geometries.Add(new PhotometricGeometry { ID = r.GetInt32(0), LDC = FileOf(r, 1) }), id);
            return module;
        }

        /// <summary>
        /// Keeps a NULL foreign key apart from an ID of 0.
        /// </summary>
        private static int? IdOf(IDataRecord r, int i) => r.IsDBNull(i) ? (int?)null : r.GetInt32(i);

        /// <summary>
        /// A NULL column gives null, but a file ID without a row throws, since throwIfMissing is
        /// true; content is always loaded.
        /// </summary>
        private File FileOf(IDataRecord r, int i) => r.IsDBNull(i) ? null : GetFile(r.GetInt32(i), true, true);

        /// <summary>
        /// Loads every language and gives null when the text ID has no rows.
        /// </summary>
        private LanguageDependentInformation Text(IDataRecord r, int i) =>
            r.IsDBNull(i) ? null : GetLanguageDependentInformation(r.GetInt32(i), 0, false);

        private void Query(string sql, Action<IDataRecord> read, params object[] parameters)
        {
            using (var command = new SqliteCommand(sql, _connection))
            {
                for (var i = 0; i < parameters.Length; i++)
                    command.Parameters.Add(new SqliteParameter("@p" + i, parameters[i]));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read()) read(reader);
                }
            }
        }
    }
}
