/*
 * Checks how the exporter names, skips, adds and fills photometry files. It covers file name
 * patterns, one file per distinct LDC content in a data item, further files for lamp or equipment
 * photometries, unchanged copies of TM14 and LTLI files, maker-specific names, EULUMDAT header
 * values taken from the article, error reporting, a data item with no case geometry, building LDT
 * bytes without writing, and reading an assembly's file version. Most tests build a catalog with
 * TestCatalog.AddArticle and compare the sorted names or the lines of the files written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PhotometryExport.Tests
{
    public class ExportRuleTests
    {
        [Fact]
        public void AFileNamePatternNamesTheFiles()
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(3, catalog.AddFile("a.ldt", Photometries.Ldt()));
                // The slash in the article name becomes an underscore in the file name, as in Spot
                // 3_4.
                catalog.Exec("UPDATE Texts SET Content = 'Spot 3/4' WHERE Content = 'Downlight 3'");
                // a second LEO with a photometry of its own: its file is numbered, not written over the first
                catalog.Exec("INSERT INTO LEOs (ID, DataItemID, LDCFileID, SizeX, SizeY) VALUES (9, 3, @p0, 0.1, 0.1)", catalog.AddFile("b.ldt", Photometries.Ldt(2)));
                catalog.Exec("INSERT INTO LampData (LEOID, EquipmentID, LampID) VALUES (9, 3, 3)");
                var exporter = catalog.Exporter();
                // This overload takes the name pattern before the manufacturer. Each token is
                // replaced by the article's value, and the second LEO's file gets -1 before the
                // extension.
                Assert.Equal(2, exporter.ExportPhotometries(new List<int> { 3 }, 0, catalog.OutDir,
                    "<Manufacturer_Name> <Article_ID> <Article_Name> <Article_Number> <Article_Identifier>", "Lumora", PhotometryType.LDT));
                // Ordinal order puts '-' before '.', so the numbered name sorts first.
                Assert.Equal(new[] { "Lumora 3 Spot 3_4 DL-3 ART3-1.ldt", "Lumora 3 Spot 3_4 DL-3 ART3.ldt" },
                    Directory.GetFiles(catalog.OutDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void TheSameLdcContentIsWrittenOncePerDataItem()
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.ldt", Photometries.Ldt()));
                // AddFile stores equal content once, so this new Files row shares the first LEO's
                // content and no second file is written.
                catalog.Exec("INSERT INTO LEOs (ID, DataItemID, LDCFileID, SizeX, SizeY) VALUES (9, 1, @p0, 0.1, 0.1)", catalog.AddFile("copy.ldt", Photometries.Ldt()));
                catalog.Exec("INSERT INTO LampData (LEOID, EquipmentID, LampID) VALUES (9, 1, 1)");
                Assert.Equal(new[] { "ART1-1.ldt" }, catalog.Export(PhotometryType.LDT, 1));
            }
        }

        [Theory]
        [InlineData("Lamps")]
        [InlineData("Equipments")]
        public void ALampOrEquipmentWithItsOwnLdcGivesAFurtherFile(string table)
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.ldt", Photometries.Ldt()));
                // Both override flags are set, so a photometry on either the lamp or the equipment
                // is used.
                catalog.Exec("UPDATE LEOs SET LampCanOverridePhotometry = 1");
                catalog.Exec("UPDATE Equipments SET LampCanOverridePhotometry = 1");
                catalog.Exec("UPDATE " + table + " SET PhotometryFileID = @p0", catalog.AddFile("own.ldt", Photometries.Ldt().Replace("Report 1", "Report 2")));
                // The further file gets one more -1, and its report entry 7 comes unchanged from
                // own.ldt.
                Assert.Equal(new[] { "ART1-1-1.ldt", "ART1-1.ldt" }, catalog.Export(PhotometryType.LDT, 1));
                Assert.Equal("Report 2", catalog.ReadOut("ART1-1-1.ldt")[7]);
            }
        }

        [Fact]
        public void TheStoredFormatKeepsTm14AndLtliAsTheyAre()
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.cib", "CIBSE:TM14:1988\r\nLuminaire\r\n"));
                catalog.AddArticle(2, catalog.AddFile("b.ltl", "LTLI photometry\r\n1\r\n"));
                catalog.AddArticle(3, catalog.AddFile("c.ldt", Photometries.Ldt()));
                // Type NONE keeps each file's own format and extension.
                Assert.Equal(new[] { "ART1-1.cib", "ART2-2.ltl", "ART3-3.ldt" }, catalog.Export(PhotometryType.NONE, 1, 2, 3));
                // The TM14 text is written byte for byte, while the LDT's maker entry still
                // becomes the export's manufacturer.
                Assert.Equal("CIBSE:TM14:1988\r\nLuminaire\r\n", System.IO.File.ReadAllText(Path.Combine(catalog.OutDir, "ART1-1.cib")));
                Assert.Equal("Lumora", catalog.ReadOut("ART3-3.ldt")[0]);
            }
        }

        [Theory]
        [InlineData("evrivio", "0000DL-1_LED 830.ldt")]
        [InlineData("dormetra", "dormetra_DL-1.ldt")]
        [InlineData("Prisma_Architectural", "Prisma_Architectural_DL-1.ldt")]
        public void SomeMakersNameTheFilesTheirWay(string maker, string fileName)
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.ldt", Photometries.Ldt()));
                // The manufacturer string alone selects the name. One form is 0000, then the
                // article number, an underscore and the lamp name. The other two forms are the
                // maker, an underscore and the article number.
                catalog.Exporter().ExportPhotometries(new List<int> { 1 }, 0, catalog.OutDir, maker, PhotometryType.LDT);
                Assert.Equal(new[] { fileName }, Directory.GetFiles(catalog.OutDir).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void TheLdtHeaderIsMendedFromTheArticle()
        {
            using (var catalog = new TestCatalog())
            {
                // The file's Dc of 15 doesn't fit its planes 0, 90, 180 and 270, and the article
                // has two lamps.
                catalog.AddArticle(1, catalog.AddFile("a.ldt", Photometries.Ldt(dc: "15")), lamps: 2);
                catalog.Exec("UPDATE Lamps SET CorrectionFactor = 0.9");
                catalog.Exec("UPDATE Articles SET DialuxMountingType = 64");
                catalog.Export(PhotometryType.LDT, 1);
                var ldt = catalog.ReadOut("ART1-1.ldt");
                // Dc is written as 90, the spacing of the file's four C planes.
                Assert.Equal("90", ldt[4]);
                // With mounting type 64, the 0.05 m height stands second and the 0.2 m width
                // third.
                Assert.Equal(new[] { "300", "50", "200" }, ldt.Skip(12).Take(3));
                // The flux is 2 lamps x 1000 lm x 0.9 correction = 1800. The 12 is the equipment's
                // TotalLoad, and the first DR value 0.5 stays.
                Assert.Equal(new[] { "1", "2", "LED 830", "1800", "3000K", "80", "12", "0.5" }, ldt.Skip(25).Take(8));
            }
        }

        [Fact]
        public void ExportErrorsAreReported()
        {
            using (var catalog = new TestCatalog())
            {
                var exporter = catalog.Exporter();
                // A null list exports nothing and records an error under No Article selected.
                Assert.Equal(0, exporter.ExportPhotometries((List<int>)null, 0, catalog.OutDir, "Lumora", PhotometryType.LDT));
                Assert.Contains("No Article selected", exporter.Errors.Keys);

                catalog.AddArticle(1, catalog.AddFile("a.ldt", Photometries.Ldt()));
                catalog.AddArticle(2, catalog.AddFile("b.ldt", Photometries.Ldt(2)));
                Directory.CreateDirectory(Path.Combine(catalog.OutDir, "ART1-1.ldt")); // a file that can't be written
                // Article 2 still exports. Errors then holds only this call's key, so the earlier
                // entry is gone.
                Assert.Equal(1, exporter.ExportPhotometries(new List<int> { 1, 2 }, 0, catalog.OutDir, "Lumora", PhotometryType.LDT));
                Assert.Equal(new[] { "ART1-1" }, exporter.Errors.Keys);
                Assert.NotNull(exporter.LastException);
            }
        }

        [Fact]
        public void ADataItemWithoutCaseGeometryExportsWithCaseSizesZero()
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.ldt", Photometries.Ldt()));
                var exporter = catalog.Exporter();
                Assert.True(exporter.GetSelectedArticle(1, 0));
                // With Geo cleared after loading, the case sizes fall to 0 while the LEO's 250 x
                // 150 mm stay.
                exporter.SelectedArticle.DataItems[0].Geo = null;
                Assert.Equal(1, exporter.ExportPhotometries(new List<Structure.Article> { exporter.SelectedArticle }, 0, catalog.OutDir, "Lumora"));
                Assert.Equal(new[] { "0", "0", "0", "250", "150" }, catalog.ReadOut("ART1-1.ldt").Skip(12).Take(5));
            }
        }

        [Fact]
        public void GetPhotometryFromLdtAdaptsTheBytesWithoutWriting()
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.ldt", Photometries.Ldt()));
                var exporter = catalog.Exporter();
                Assert.True(exporter.GetSelectedArticle(1, 0));
                var leo = exporter.SelectedArticle.DataItems[0].LEOList[0];
                var lamps = new List<Structure.LampData> { leo.LampData };
                // Sizes are given in metres. 0.3, 0.2 and 0.05 become the case's 300 200 50 mm,
                // 0.25 and 0.15 the LEO's 250 150, and the 0.01 C heights 10.
                var bytes = PhotometryExporter.GetPhotometryFromLDT(leo.LightEmittingSurface.LDC, 0.25, 0.15, 0.3, 0.2, 0.05,
                    0.01, 0.01, 0.01, 0.01, "Lumora", "Downlight", "DL-1", "name", catalog.OutDir, lamps, false, 0, false, false, false);
                var ldt = Encoding.ASCII.GetString(bytes).Split(new[] { "\r\n" }, StringSplitOptions.None);
                // Entry 10 gets the given name with .ldt added.
                Assert.Equal(new[] { "Lumora", "Downlight", "DL-1", "name.ldt" }, new[] { ldt[0], ldt[8], ldt[9], ldt[10] });
                Assert.Equal(new[] { "300", "200", "50", "250", "150", "10" }, ldt.Skip(12).Take(6));
                Assert.Equal(new[] { "1", "1", "LED 830", "1000", "3000K", "80", "12" }, ldt.Skip(25).Take(7));
                // Only bytes come back, and no output folder is created.
                Assert.False(Directory.Exists(catalog.OutDir));

                var ies = new Structure.File { BinaryContent = Encoding.ASCII.GetBytes(Photometries.Ies()) };
                // A source that isn't LDT gives null.
                Assert.Null(PhotometryExporter.GetPhotometryFromLDT(ies, 0, 0, 0, 0, 0, 0, 0, 0, 0, "", "", "", "n", "", lamps, false, 0, false, false, false));
            }
        }

        [Fact]
        public void GetFileVersionReadsABuiltAssembly()
        {
            Assert.Equal("1.0.0.0", PhotometryExporter.GetFileVersion(typeof(PhotometryExporter).Assembly.Location));
            // A missing file gives an empty string rather than an exception.
            Assert.Equal("", PhotometryExporter.GetFileVersion("/no/such/file.dll"));
        }
    }
}
