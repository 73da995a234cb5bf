/*
 * Sends one article to DIALux folders named by the DIALUX_USER_DATABASE and DIALUX_PROJECT
 * environment variables, which each test points into its own catalog folder. The flag picks the
 * project folder or the user database. The ULD written there carries the article's identifier,
 * name and number, and an LDT made from the article's IES.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PhotometryExport.Tests
{
    public class DialuxTests
    {
        private static void UseDialuxFolders(TestCatalog catalog)
        {
            // Environment variables are process-wide. The assembly turns off parallel tests, so
            // these settings don't reach a test that runs at the same time.
            Environment.SetEnvironmentVariable("DIALUX_USER_DATABASE", Path.Combine(catalog.Folder, "userdb"));
            Environment.SetEnvironmentVariable("DIALUX_PROJECT", Path.Combine(catalog.Folder, "project"));
        }

        [Theory]
        [InlineData(false, "userdb", "project")]
        [InlineData(true, "project", "userdb")]
        public void AnArticleIsSentWhereTheFlagSays(bool toProject, string target, string other)
        {
            using (var catalog = new TestCatalog())
            {
                UseDialuxFolders(catalog);
                catalog.AddArticle(1, catalog.AddFile("a.ldt", Photometries.Ldt()));
                catalog.AddArticle(2, catalog.AddFile("b.ies", Photometries.Ies()));
                Assert.True(catalog.Exporter().SendSelectedArticleToDialux(2, 0, toProject));

                Assert.False(Directory.Exists(Path.Combine(catalog.Folder, other)));
                var uld = XElement.Load(Path.Combine(catalog.Folder, target, "ART2.uld"));
                Assert.Equal(new[] { "ART2", "Downlight 2", "DL-2" }, new[] { "Identifier", "Name", "Number" }.Select(a => (string)uld.Attribute(a)));
                var photometry = uld.Descendants("Photometry").Single().Value.Replace("\r", "").Split('\n');
                // The embedded LDT keeps the IES header's maker and, at entry 8, its luminaire
                // name rather than the article's.
                Assert.Equal(new[] { "Maker", "3", "4", "8" }, photometry.Take(4));
                Assert.Equal("Lum", photometry[8]);
            }
        }

        [Fact]
        public void AnUnknownArticleIsNotSent()
        {
            using (var catalog = new TestCatalog())
            {
                UseDialuxFolders(catalog);
                Assert.False(catalog.Exporter().SendSelectedArticleToDialux(5, 0, false));
                // An article that isn't found gives false, and no folder is made.
                Assert.False(Directory.Exists(Path.Combine(catalog.Folder, "userdb")));
            }
        }
    }
}
