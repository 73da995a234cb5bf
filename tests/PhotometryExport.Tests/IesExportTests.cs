/*
 * Checks IES export from an IES source. It covers the LM-63-2002 header built from the article,
 * the 13 values with width and length swapped by rotation, the scaling of candelas to the
 * article's lamp flux, and the reading of the 13 values however they are split over lines. Files
 * are parsed back with Photometries.Read.
 */
using System.Linq;
using Xunit;

namespace PhotometryExport.Tests
{
    public class IesExportTests
    {
        [Theory]
        [InlineData(PhotometryType.IES, false, 0.25, 0.15)]
        [InlineData(PhotometryType.IES, true, 0.15, 0.25)]
        [InlineData(PhotometryType.NONE, true, 0.25, 0.15)] // rotation is for IES output only
        public void AnIesSourceExportsAsLm63Of2002(PhotometryType type, bool rotate, double width, double length)
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.ies", Photometries.Ies()));
                // Rotation swaps width and length only for IES output. Type NONE writes an IES
                // source as IES too and ignores the flag.
                Assert.Equal(new[] { "ART1-1.ies" }, catalog.Export(catalog.Exporter(), type, rotate, 1));
                var lines = catalog.ReadOut("ART1-1.ies");
                var ies = Photometries.Read(lines);
                Assert.Equal("IESNA:LM-63-2002", lines[0]);
                Assert.StartsWith("[OTHER] Exported by Lumora", lines[1]);
                Assert.Equal(new[] { "[MANUFAC] Lumora", "[LUMCAT] DL-1", "[LUMINAIRE] Downlight 1" }, lines.Skip(2).Take(3));
                // The source's [DATE] value reappears under [ISSUEDATE].
                Assert.Contains("[ISSUEDATE] 01-JAN-2026", ies.Header);
                Assert.Contains("[LAMPCAT] LED 830", ies.Header);
                Assert.Contains("[LAMP] LED 830 12W 1000lm", ies.Header);
                // The maker, catalog number and luminaire name come from the article, not the
                // file.
                Assert.DoesNotContain("[MANUFAC] Maker", ies.Header);
                // The LEO's 0.15 x 0.25 m gives width 0.25 and length 0.15 unrotated. The height
                // 0.01 is the C height, and 12 W is the equipment load.
                Assert.Equal(new[] { 1, 1000, 1, 3, 3, 1, 2, width, length, 0.01, 1, 1, 12 }, ies.Values);
                Assert.Equal(new double[] { 0, 45, 90 }, ies.Vertical);
                Assert.Equal(new double[] { 0, 45, 90 }, ies.Horizontal);
                Assert.Equal(new[] { 300, 200, 50, 290, 190, 45, 280, 180, 40.0 }, ies.Candelas.SelectMany(c => c));
            }
        }

        [Theory]
        [InlineData("DELETE FROM LampData")]
        [InlineData("INSERT INTO Modules (ID) VALUES (1); INSERT INTO PhotometricGeometries (ModuleID, LDCFileID) VALUES (1, 1); " +
                    "UPDATE LampData SET LampID = NULL, ModuleID = 1; UPDATE LEOs SET LampCanOverridePhotometry = 1; UPDATE Equipments SET LampCanOverridePhotometry = 1")]
        public void ALeoWithoutALampKeepsTheFilesLampValues(string sql)
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.ies", Photometries.Ies()), flux: 2000);
                // The first case removes all LampData. The second moves the LampData onto a module
                // with its own LDC and no lamp.
                catalog.Exec(sql);
                Assert.Equal(new[] { "ART1-1.ies" }, catalog.Export(PhotometryType.IES, 1));
                var ies = Photometries.Read(catalog.ReadOut("ART1-1.ies"));
                // With no lamp, the file's [LAMP] line, lamp count, 1000 lm and candelas stay,
                // though the article's lamp row has 2000 lm.
                Assert.Contains("[LAMP] LED 1000lm", ies.Header);
                Assert.Equal(new double[] { 1, 1000 }, ies.Values.Take(2));
                Assert.Equal(new[] { 300, 200, 50, 290, 190, 45, 280, 180, 40.0 }, ies.Candelas.SelectMany(c => c));
            }
        }

        [Theory]
        [InlineData("1000", 2000, 2000, 2)]
        [InlineData("1003", 1000, 1000, 1)] // within 5 lm: kept
        [InlineData("-1", 2000, -1, 1)] // absolute: kept, lumens -1
        public void CandelasFollowTheArticlesLampFlux(string fileLumens, double articleFlux, double lumens, double factor)
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.ies", Photometries.Ies(fileLumens)), flux: articleFlux);
                catalog.Export(PhotometryType.IES, 1);
                var ies = Photometries.Read(catalog.ReadOut("ART1-1.ies"));
                // 1000 lm scaled to 2000 doubles each candela. 1003 against 1000 differs by under
                // 5 lm, so the article's 1000 is written but the candelas stay. -1 marks an
                // absolute file, and nothing is scaled.
                Assert.Equal(lumens, ies.Values[1]);
                Assert.Equal(new[] { 300, 200, 50, 290, 190, 45, 280, 180, 40.0 }.Select(c => c * factor), ies.Candelas.SelectMany(c => c));
            }
        }

        [Theory]
        [InlineData("1\r\n{0}\r\n1\r\n3\r\n3\r\n1\r\n2\r\n0.1\r\n0.2\r\n0.05\r\n1\r\n1\r\n10")]
        [InlineData("1 {0} 1 3 3 1 2 0.1 0.2 0.05 1 1 10")]
        public void TheThirteenValuesMayStandOnAnyLines(string layout)
        {
            using (var standard = new TestCatalog())
            using (var catalog = new TestCatalog())
            {
                // The default layout, ten values and then three on the next line, is the
                // reference. Flux 2000 sends both files through scaling.
                standard.AddArticle(1, standard.AddFile("a.ies", Photometries.Ies("1000")), flux: 2000);
                catalog.AddArticle(1, catalog.AddFile("a.ies", Photometries.Ies("1000", layout)), flux: 2000);
                standard.Export(PhotometryType.IES, 1);
                catalog.Export(PhotometryType.IES, 1);
                Assert.Equal(standard.ReadOut("ART1-1.ies"), catalog.ReadOut("ART1-1.ies"));
            }
        }
    }
}
