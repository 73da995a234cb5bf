using System;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;
using Xunit;

// PhotometryExporter keeps the state of an export in static fields: exports must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotometryExport.Tests
{
    /// <summary>
    ///     A catalog made from the shipped schema, with rows that a test adds, in a folder of its own.
    /// </summary>
    internal sealed class TestCatalog : IDisposable
    {
        /// <summary>
        /// A GUID folder per catalog keeps tests from sharing a database or an output folder.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pe-" + Guid.NewGuid().ToString("N"));
        private readonly SqliteConnection _connection;
        private int _nextText = 100;

        public TestCatalog()
        {
            Directory.CreateDirectory(Folder);
            _connection = new SqliteConnection("Data Source=" + DbPath);
            _connection.Open();
            // The schema is read from the test's output folder, so Catalog.sql must be copied
            // there.
            Exec(System.IO.File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Structure", "Catalog.sql")));
        }

        public string DbPath => Path.Combine(Folder, "catalog.db");
        public string OutDir => Path.Combine(Folder, "out");

        public PhotometryExporter Exporter() => new PhotometryExporter(DbPath);

        public void Exec(string sql, params object[] values)
        {
            using (var command = new SqliteCommand(sql, _connection))
            {
                // Parameters are named by position: the first value is @p0.
                for (var i = 0; i < values.Length; i++) command.Parameters.Add(new SqliteParameter("@p" + i, values[i]));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>Adds a file; the same content is stored once.</summary>
        public int AddFile(string name, string content)
        {
            var bytes = Encoding.ASCII.GetBytes(content);
            // Equal byte content reuses the stored row, so two files can share one content ID.
            using (var command = new SqliteCommand("SELECT ID FROM FileContents WHERE Content = @p0", _connection))
            {
                command.Parameters.Add(new SqliteParameter("@p0", bytes));
                // With no row, ExecuteScalar gives null.
                var contentId = command.ExecuteScalar();
                if (contentId == null)
                {
                    Exec("INSERT INTO FileContents (Content) VALUES (@p0)", bytes);
                    // last_insert_rowid is per connection, so this must run on the same connection
                    // as the insert.
                    contentId = LastId();
                }
                Exec("INSERT INTO Files (FileName, ContentID) VALUES (@p0, @p1)", name, contentId);
                return (int)LastId();
            }
        }

        private long LastId()
        {
            using (var command = new SqliteCommand("SELECT last_insert_rowid()", _connection))
                return (long)command.ExecuteScalar();
        }

        /// <summary>Adds a text, its languages 0, 1, ... in order; null leaves a language out.</summary>
        public int AddText(params string[] languages)
        {
            var id = _nextText++;
            for (var lang = 0; lang < languages.Length; lang++)
                if (languages[lang] != null) Exec("INSERT INTO Texts VALUES (@p0, @p1, @p2)", id, lang, languages[lang]);
            return id;
        }

        /// <summary>
        ///     Adds an article with one data item (case 0.2 x 0.3 x 0.05 m) and one LEO (0.15 x 0.25 m, C heights
        ///     0.01) on the given LDC, lit by one equipment (load 12 W) with one lamp "LED 830" (1000 lm, 3000K, CRI 80).
        /// </summary>
        public int AddArticle(int id, int ldcFileId, int lamps = 1, double flux = 1000, string manufacturer = "Lumora")
        {
            Exec("INSERT INTO Articles (ID, InternalIdentifier, Manufacturer, NameTextID, NumberTextID, DescriptionTextID) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                id, "ART" + id, manufacturer, AddText("Downlight " + id), AddText("DL-" + id), AddText("Round downlight", "Rundes Downlight"));
            // The data item, equipment, lamp and LEO all take the article's ID, so each article in
            // a catalog needs its own ID.
            Exec("INSERT INTO DataItems (ID, ArticleID, SizeX, SizeY, SizeZ) VALUES (@p0, @p0, 0.2, 0.3, 0.05)", id);
            Exec("INSERT INTO Equipments (ID, NoLamps, TotalLoad) VALUES (@p0, @p1, 12)", id, lamps);
            Exec("INSERT INTO Lamps (ID, NameTextID, ColorTextID, Flux, ColorIndex, Power) VALUES (@p0, @p1, @p2, @p3, 80, 12)",
                id, AddText("LED 830"), AddText("3000K"), flux);
            Exec("INSERT INTO LEOs (ID, DataItemID, LDCFileID, SizeX, SizeY, HeightC0, HeightC90, HeightC180, HeightC270) " +
                 "VALUES (@p0, @p0, @p1, 0.15, 0.25, 0.01, 0.01, 0.01, 0.01)", id, ldcFileId);
            Exec("INSERT INTO LampData (LEOID, EquipmentID, LampID) VALUES (@p0, @p0, @p0)", id);
            return id;
        }

        public string[] Export(PhotometryType type, params int[] ids) => Export(Exporter(), type, false, ids);

        public string[] Export(PhotometryExporter exporter, PhotometryType type, bool rotate, params int[] ids)
        {
            exporter.ExportPhotometries(ids.ToList(), 0, OutDir, "Lumora", type, rotate);
            // An ordinal sort keeps the expected order the same on every culture.
            return Directory.GetFiles(OutDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        public string[] ReadOut(string name) => System.IO.File.ReadAllLines(Path.Combine(OutDir, name));

        public void Dispose()
        {
            // The connection is closed first so the database file can be deleted.
            _connection.Dispose();
            // A folder that can't be removed is left behind; the test still passes.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
