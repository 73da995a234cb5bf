/*
 * Drives the PhotometricFolderBrowser form in-process. Each test shows it non-modally and pumps
 * the message queue with Application.DoEvents so that layout and focus events run, then finds
 * controls by name and reads the dialog's properties. The tests cover the default texts and
 * layout, the IES-only rotate option, the OK and Cancel results, and the turning of a relative
 * folder into an absolute one.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PhotometryExport.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// Searches nested controls too. A missing name throws on the [0] index rather than giving
        /// null, and a wrong T throws on the cast.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

        private static PhotometricFolderBrowser Open()
        {
            var dialog = new PhotometricFolderBrowser();
            // Show rather than ShowDialog keeps the test running, and DoEvents then handles the
            // pending messages.
            dialog.Show();
            Application.DoEvents();
            return dialog;
        }

        [Fact]
        public void TheDialogOpensWithItsControlsLaidOut()
        {
            using (var dialog = Open())
            {
                Assert.True(dialog.Visible);
                Assert.Equal("Export photometries", dialog.Text);
                Assert.Equal(new[] { "Export format", "Original", "LDT", "IES", "Options", "OK", "Cancel" },
                    new[] { dialog.ExportFormatText, dialog.NoConvTex, Find<RadioButton>(dialog, "rdbLdt").Text,
                        Find<RadioButton>(dialog, "rdbIes").Text, dialog.MiscText, dialog.OKText, dialog.CancelText });
                Assert.StartsWith("Rotate IES by 90", dialog.RotateBy90Text);
                Assert.NotEmpty(dialog.RotateBy90TooTipText);
                // OK stands left of Cancel, and the format group stands above the options group.
                Assert.True(Find<Button>(dialog, "btnOK").Right < Find<Button>(dialog, "btnCancel").Left);
                Assert.True(Find<GroupBox>(dialog, "gbOutputType").Bottom < Find<GroupBox>(dialog, "gbMisc").Top);
                Assert.True(Find<RadioButton>(dialog, "rdbLdt").Checked);
                // LDT is the default choice, so the IES-only rotate box starts disabled.
                Assert.False(Find<CheckBox>(dialog, "chkRotateIES").Enabled);
                Assert.True(Path.IsPathRooted(dialog.FolderPath));

                // The OKText setter writes straight through to the button's text.
                dialog.OKText = "Export";
                Assert.Equal("Export", Find<Button>(dialog, "btnOK").Text);
            }
        }

        [Theory]
        [InlineData("rdbIes", true)]
        [InlineData("rdbLdt", false)]
        [InlineData("rdbOrg", false)]
        public void RotateIsEnabledForIesOnly(string choice, bool enabled)
        {
            using (var dialog = Open())
            {
                // Checking IES first enables the box, so the LDT and Original rows test that
                // leaving IES disables it again.
                Find<RadioButton>(dialog, "rdbIes").Checked = true;
                Find<RadioButton>(dialog, choice).Checked = true;
                Assert.Equal(enabled, Find<CheckBox>(dialog, "chkRotateIES").Enabled);
            }
        }

        [Theory]
        [InlineData("rdbIes", true, PhotometryType.IES)]
        [InlineData("rdbOrg", false, PhotometryType.NONE)]
        public void OkGivesTheChosenTypeAndRotation(string choice, bool rotate, PhotometryType type)
        {
            using (var dialog = Open())
            {
                Find<RadioButton>(dialog, choice).Checked = true;
                Find<CheckBox>(dialog, "chkRotateIES").Checked = rotate;
                Find<Button>(dialog, "btnOK").PerformClick();
                Application.DoEvents();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                // The Original choice maps to PhotometryType.NONE.
                Assert.Equal(type, dialog.PhotometryType);
                Assert.Equal(rotate, dialog.RotateBy90);
            }
        }

        [Fact]
        public void CancelClosesTheDialog()
        {
            using (var dialog = Open())
            {
                Find<Button>(dialog, "btnCancel").PerformClick();
                Application.DoEvents();
                Assert.Equal(DialogResult.Cancel, dialog.DialogResult);
                Assert.False(dialog.Visible);
            }
        }

        [Fact]
        public void ARelativePathBecomesAbsoluteWhenTheBoxIsLeft()
        {
            using (var dialog = Open())
            {
                var box = Find<TextBox>(dialog, "tbPath");
                box.Text = Path.Combine("exports", "ldt");
                // Focusing the box and then the OK button makes the box lose focus, and that is
                // when the path is made absolute against the current directory.
                box.Focus();
                Application.DoEvents();
                Find<Button>(dialog, "btnOK").Focus();
                Application.DoEvents();
                Assert.Equal(Path.Combine(Directory.GetCurrentDirectory(), "exports", "ldt"), dialog.FolderPath);
            }
        }
    }
}
