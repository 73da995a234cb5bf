/*
 * Checks that an M4D model on the article or an M3D model on the data item sets the exported case
 * and LEO sizes in mm, and that an unreadable model leaves the LDT's own sizes.
 */
using System.Linq;
using Xunit;

namespace PhotometryExport.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Unturned, the longer 1.2 m side comes first, and the 90 degree turn about Z swaps the
        /// two.
        /// </summary>
        [Theory]
        [InlineData("Articles SET M4DFileID", "case 0.6 1.2 0.08 0 0 90\nleo 0.5 1.1 0 0 0 0", "600 1200 80 500 1100")] // case turned about Z
        [InlineData("Articles SET M4DFileID", "case 0.6 1.2 0.08\nleo 0.5 1.1 0", "1200 600 80 1100 500")]
        [InlineData("DataItems SET M3DFileID", "# M3D\ncase 0.3 0.9 0.05\nleo 0.25 0.8 0", "900 300 50 800 250")]
        [InlineData("DataItems SET M3DFileID", "a model that can't be read", "100 50 20 80 40")] // the file's own sizes stay
        public void AModelGivesTheCaseAndLeoSizes(string column, string model, string sizes)
        {
            using (var catalog = new TestCatalog())
            {
                catalog.AddArticle(1, catalog.AddFile("a.ldt", Photometries.Ldt()));
                catalog.Exec("UPDATE " + column + " = @p0", catalog.AddFile("model", model));
                catalog.Export(PhotometryType.LDT, 1);
                Assert.Equal(sizes.Split(' '), catalog.ReadOut("ART1-1.ldt").Skip(12).Take(5));
            }
        }
    }
}
