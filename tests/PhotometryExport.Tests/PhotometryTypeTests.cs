/*
 * Checks that TestPhotometry tells IES, TM14, LTLI and LDT apart from a file's text, and gives
 * NONE for null.
 */
using System.Text;
using PhotometryExport;
using Xunit;

namespace PhotometryExport.Tests
{
    public class PhotometryTypeTests
    {
        private static PhotometryType Test(string text) =>
            PhotometryExporter.TestPhotometry(new Structure.File { BinaryContent = Encoding.ASCII.GetBytes(text) });

        [Fact]
        public void TestPhotometryTellsTheFormatsApart()
        {
            Assert.Equal(PhotometryType.IES, Test("IESNA:LM-63-2002\r\n[MANUFAC] M\r\nTILT=NONE\r\n"));
            // IES is found by its keywords even without the IESNA first line.
            Assert.Equal(PhotometryType.IES, Test("[MANUFAC] M\n[LUMINAIRE] L\n[LUMCAT] C\nTILT=NONE\n"));
            Assert.Equal(PhotometryType.TM14, Test("CIBSE:TM14:1988\r\nLuminaire\r\n"));
            Assert.Equal(PhotometryType.LTLI, Test("LTLI photometry\r\n1\r\n"));
            Assert.Equal(PhotometryType.LDT, Test("Maker\r\n1\r\n4\r\n4\r\n"));
            // A symmetry of 7 on the third line is outside 0 to 4, so the text isn't taken as LDT.
            Assert.Equal(PhotometryType.NONE, Test("Maker\r\n1\r\n7\r\n"));
            Assert.Equal(PhotometryType.NONE, PhotometryExporter.TestPhotometry(null));
        }
    }
}
