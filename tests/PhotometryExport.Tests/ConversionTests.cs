/*
 * Checks IES to LDT conversion and back through a TestCatalog export, writing new intensities with
 * PhotometricConverter, the export error for a photometry the exporter rejects, and absolute
 * photometries marked by -1 lamps or lumens. Exported files are read back as lines and checked by
 * position. With one lamp set, the LDT's C angles start at entry 42 and the gammas follow.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace PhotometryExport.Tests
{
    public class ConversionTests
    {
        [Fact]
        public void AnIesSourceExportsAsLdtInCdPerKlm()
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.ies", Photometries.Ies("2000")), flux: 2000);
                Assert.Equal(new[] { "ART1-1.ldt" }, catalog.Export(PhotometryType.LDT, 1));
                var ldt = catalog.ReadOut("ART1-1.ldt");
                // Entries 2 to 6 hold symmetry 4, eight C planes 45 degrees apart and three gammas
                // 45 apart, taken from the IES horizontal and vertical angles.
                Assert.Equal(new[] { "4", "8", "45", "3", "45" }, ldt.Skip(2).Take(5));
                Assert.Equal(new[] { "0", "45", "90", "135", "180", "225", "270", "315" }, ldt.Skip(42).Take(8));
                Assert.Equal(new[] { "0", "45", "90" }, ldt.Skip(50).Take(3));
                // The file has 2000 lm, so each candela is scaled to cd/klm by 1000 / 2000: 300
                // becomes 150 and 45 becomes 22.5. Symmetry 4 stores only C0, C45 and C90.
                Assert.Equal(new[] { "150", "100", "25", "145", "95", "22.5", "140", "90", "20" }, ldt.Skip(53).Take(9));

                // that LDT, as another article's LDC, gives back the IES's candelas
                catalog.AddArticle(2, catalog.AddFile("b.ldt", string.Join("\r\n", ldt)), flux: 2000);
                catalog.Export(PhotometryType.IES, 2);
                var ies = Photometries.Read(catalog.ReadOut("ART2-2.ies"));
                Assert.Equal(new double[] { 0, 45, 90 }, ies.Vertical);
                Assert.Equal(new double[] { 0, 45, 90 }, ies.Horizontal);
                // 150 cd/klm at the article's 2000 lm gives back 300 cd.
                Assert.Equal(new[] { 300, 200, 50, 290, 190, 45, 280, 180, 40.0 }, ies.Candelas.SelectMany(c => c));
            }
        }

        [Fact]
        public void NewIntensitiesAreStoredInTheLdt()
        {
            var converter = new PhotometricConverter();
            converter.LoadByteArray(Encoding.ASCII.GetBytes(Photometries.Ldt()));
            // Symmetry 4 with four C planes stores two planes, C0 and C90, so IValues holds one
            // array per stored plane and one value per gamma.
            converter.IValues = new[] { new double[] { 30, 20, 5 }, new double[] { 28, 18, 4 } };
            var ldt = Encoding.ASCII.GetString(converter.ConvertFile(PhotometryType.LDT)).Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.None);
            // From entry 46 come the gammas, then the new values in place of 300 200 50 280 180
            // 40.
            Assert.Equal(new[] { "0", "45", "90", "30", "20", "5", "28", "18", "4" }, ldt.Skip(46).Take(9));
        }

        [Fact]
        public void AnUnreadablePhotometryIsAnExportError()
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.ies", Photometries.Ies(valuesLayout: "1 {0} 1 3 3 3 2 0.1 0.2 0.05 1 1 10")));
                catalog.AddArticle(2, catalog.AddFile("b.ldt", Photometries.Ldt()));
                var exporter = catalog.Exporter();
                Assert.Equal(1, exporter.ExportPhotometries(new List<int> { 1, 2 }, 0, catalog.OutDir, "Lumora", PhotometryType.LDT));
                Assert.Contains(exporter.Errors.Keys, k => k.EndsWith("ART1-1.ldt"));
            }
        }

        [Fact]
        public void IsLdcFileAbsoluteReadsTheFirstLampCount()
        {
            var tools = new AbsolutePhotometryTools();
            Assert.True(tools.IsLDCFileAbsolute(Encoding.ASCII.GetBytes(Photometries.Ldt(-1))));
            Assert.False(tools.IsLDCFileAbsolute(Encoding.ASCII.GetBytes(Photometries.Ldt())));
            Assert.False(tools.IsLDCFileAbsolute(Encoding.ASCII.GetBytes(Photometries.Ies())));
            Assert.True(tools.IsLDCFileAbsolute(Encoding.ASCII.GetBytes(Photometries.Ies("-1"))));
        }

        [Fact]
        public void AnAbsoluteLdtExportsWithMinusOneLamps()
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.ldt", Photometries.Ldt(-1)));
                catalog.Export(PhotometryType.LDT, 1);
                // Entry 26 keeps -1 although the article has one lamp, while entry 27 takes the
                // article's lamp name.
                Assert.Equal(new[] { "1", "-1", "LED 830" }, catalog.ReadOut("ART1-1.ldt").Skip(25).Take(3));
            }
        }
    }
}
