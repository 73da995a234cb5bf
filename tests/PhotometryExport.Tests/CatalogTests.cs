/*
 * Checks the exporter against a small catalog that each test builds in its own TestCatalog. The
 * catalog is disposed when its using block ends, so tests share no state. Each test adds its
 * files, articles and texts first, then takes an exporter with catalog.Exporter() and asserts on
 * what it reads or exports.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace PhotometryExport.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void CheckDbVersionWantsTheMinimumStructure()
        {
            using (var catalog = new TestCatalog())
            {
                Assert.True(catalog.Exporter().CheckDbVersion());
                // Once DBStructure is lowered to 2.4.9, a new exporter's version check fails, so
                // 2.4.9 is below the structure the exporter accepts.
                catalog.Exec("UPDATE DatabaseStatus SET Value = '2.4.9' WHERE Name = 'DBStructure'");
                Assert.False(catalog.Exporter().CheckDbVersion());
            }
        }

        [Fact]
        public void GetSelectedArticleLoadsAStoredArticleOnly()
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(7, catalog.AddFile("a.ldt", Photometries.Ldt()));
                var exporter = catalog.Exporter();
                Assert.True(exporter.GetSelectedArticle(7, 0));
                Assert.Equal("ART7", exporter.SelectedArticle.InternalIdentifier);
                Assert.Equal("DL-7", exporter.SelectedArticle.GetNumber(0));
                // Article 8 was never added, so the call returns false and also clears
                // SelectedArticle instead of keeping article 7.
                Assert.False(exporter.GetSelectedArticle(8, 0));
                Assert.Null(exporter.SelectedArticle);
            }
        }

        [Fact]
        public void GetFileReturnsTheStoredFile()
        {
            using (var catalog = new TestCatalog())
            {
                var id = catalog.AddFile("a.ldt", Photometries.Ldt());
                var exporter = catalog.Exporter();
                var file = exporter.GetFile(id);
                Assert.Equal("a.ldt", file.FileName);
                Assert.Equal(Photometries.Ldt(), Encoding.ASCII.GetString(file.BinaryContent));
                // GetProductLdcFile with the same id yields the same bytes as GetFile.
                Assert.Equal(file.BinaryContent, exporter.GetProductLdcFile(id, 1).BinaryContent);
                Assert.Null(exporter.GetFile(id + 1));
            }
        }

        [Fact]
        public void DescriptionsFallBackToLanguageZero()
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.ldt", Photometries.Ldt()));
                var textId = catalog.AddText("Spot", null, "Foco");
                var exporter = catalog.Exporter();
                Assert.Equal("Rundes Downlight", exporter.GetProductDescription(1, 1));
                Assert.Equal("Round downlight", exporter.GetProductDescription(1, 3));
                Assert.Equal("Foco", exporter.GetProductDescriptionById(textId, 2));
                // The text has no entry for language 1 (null), so the exporter falls back to the
                // language 0 text.
                Assert.Equal("Spot", exporter.GetProductDescriptionById(textId, 1));
                // An unknown text id gives an empty string, not null.
                Assert.Equal("", exporter.GetProductDescriptionById(textId + 50, 0));
            }
        }

        [Fact]
        public void ExportByIdsWritesAnLdtForEachLeoWithTheCatalogsHeader()
        {
            using (var catalog = new TestCatalog())
            {
                var ldc = catalog.AddFile("a.ldt", Photometries.Ldt());
                catalog.AddArticle(1, ldc);
                catalog.AddArticle(2, catalog.AddFile("b.ldt", Photometries.Ldt(2)));
                var files = catalog.Export(PhotometryType.LDT, 1, 2);
                Assert.Equal(new[] { "ART1-1.ldt", "ART2-2.ldt" }, files);
                var ldt = catalog.ReadOut("ART1-1.ldt");
                Assert.Equal(new[] { "Lumora", "Downlight 1", "DL-1", "ART1-1.ldt" }, new[] { ldt[0], ldt[8], ldt[9], ldt[10] });
                Assert.Equal(new[] { "300", "200", "50", "250", "150", "10" }, ldt.Skip(12).Take(6));
                Assert.Equal(new[] { "1", "1", "LED 830", "1000", "3000K", "80", "12" }, ldt.Skip(25).Take(7));
            }
        }
    }
}
