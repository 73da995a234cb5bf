/*
 * Shows a modal WinForms dialog where the user picks an output folder and a photometric export
 * format, with an optional 90-degree rotation that applies to IES output. The constructor builds
 * the controls and fills the path box with the folder browser's root folder, creating that folder
 * if it does not exist. The path is stored only in tbPath's text, so typing, browsing and property
 * setters all write to the same place. The format is read from the radio buttons when the form
 * closes, and the rotation flag follows the checkbox, so callers should read PhotometryType and
 * RotateBy90 after ShowDialog returns.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Dial.Dialux.UnifiedLuminaireData;
using System.Drawing;
using System.ComponentModel;

namespace PhotometryExport
{
    public class PhotometricFolderBrowser : Form {
        #region field
        private ImageList _imageList;
        private ToolTip _toolTip;
        private Button btnCancel;
        private Button btnOK;
        private GroupBox gbOutputType;
        private RadioButton rdbOrg;
        private RadioButton rdbLdt;
        private RadioButton rdbIes;
        private GroupBox gbMisc;
        private CheckBox chkRotateIES;
        private IContainer components = null;
        private TextBox tbPath;
        private Button btnBrowseFolders;
        private FolderBrowserDialog folderBrowserDialog1;
        private OpenFileDialog openFileDialog1;
        private bool allowFolderCreation;
        private PhotometryType photometryType;
        private bool rotateBy90;
        #endregion
        #region Constructors
        public PhotometricFolderBrowser()
        
            {
                InitializeComponent();
            try
            {
                // Any exception while resolving or creating the root folder is swallowed, which
                // leaves the path as InitializeComponent set it.
                if (!Directory.Exists(Environment.GetFolderPath(folderBrowserDialog1.RootFolder)))
                {
                    System.IO.Directory.CreateDirectory(Environment.GetFolderPath(folderBrowserDialog1.RootFolder));

                }
                tbPath.Text = Environment.GetFolderPath(folderBrowserDialog1.RootFolder);
                FolderPath = tbPath.Text;
            }
            catch (Exception)
            {

            }

        }
        #endregion
        #region Properties
        public string InitialFolder
        {
            // Returns empty until the form has been created, so a value read before the dialog is
            // shown is empty.
            get => base.Created ? FolderPath : string.Empty;
            set {
                if (this.Created && !string.IsNullOrEmpty(value))
                    FolderPath = value;

                // A folder that does not exist clears the path, even if the line above already set
                // it, so only existing folders are kept; null also clears it because
                // Directory.Exists(null) is false.
                if (Directory.Exists(value))
                {
                    tbPath.Text = value;
                    FolderPath = value;
                }
                else
                {
                    FolderPath = string.Empty;
                }
            }
        }

        public bool AllowFolderCreation { get => this.allowFolderCreation; set => this.allowFolderCreation = value; }

        public string FolderPath { 
            // There is no backing field: callers read exactly what the text box holds, including
            // edits made by tbPath_Leave.
            get => tbPath.Text;
            private set { tbPath.Text = value; } 
        }

        public PhotometryType PhotometryType { get => photometryType; private set => photometryType = value; }
        public bool RotateBy90 { get => rotateBy90; private set => rotateBy90 = value; }
        public string TitleText
        {
            get => Created ? Text : string.Empty;
            set
            {

                this.Text = value;
            }
        }

        
        /// <summary>
        /// Each caption property below returns empty and ignores writes while its control is null.
        /// </summary>
        public string ExportFormatText
        {
            get => gbOutputType != null ? gbOutputType.Text : string.Empty;
            set
            {
                if ( gbOutputType != null)
                    gbOutputType.Text = value;
            }
        }

        
        public string NoConvTex
        {
            get => rdbOrg != null ? rdbOrg.Text : string.Empty;
            set
            {
                if ( rdbOrg != null)
                    rdbOrg.Text = value;

            }
        }

        
        public string MiscText
        {
            get => gbMisc != null ? gbMisc.Text : string.Empty;
            set
            {
                if ( gbMisc != null)
                    gbMisc.Text = value;
            }
        }

       
        public string RotateBy90Text
        {
            get => chkRotateIES != null ? chkRotateIES.Text : string.Empty;
            set
            {
                if (chkRotateIES != null)
                    chkRotateIES.Text = value;
            }
        }

        
        public string RotateBy90TooTipText
        {
            // The tooltip text is keyed to the rotation checkbox, so it is the same text that
            // InitializeComponent loads from resources.
            get => (_toolTip != null) ? _toolTip.GetToolTip(chkRotateIES) : String.Empty;
            set
            {
                if (_toolTip != null)
                {
                    _toolTip.SetToolTip(chkRotateIES, value);
                }
            }
        }

       
        public string CancelText
        {
            get => (btnCancel != null) ? btnCancel.Text : String.Empty;
            set
            {
                if (btnCancel != null)
                    btnCancel.Text = value;
            }
        }

       
        public string OKText
        {
            get => (btnOK != null) ? btnOK.Text : String.Empty;
            set
            {
                if (btnOK != null)
                {
                    btnOK.Text = value;
                }
            }
        }
        #endregion
        #region method
        /// <summary>
        /// All three radio buttons share this handler, so the rotation checkbox is enabled only
        /// while IES is selected; disabling it does not reset RotateBy90.
        /// </summary>
        private void rdbOutputTypes_CheckedChanged(object sender, EventArgs e) => chkRotateIES.Enabled = rdbIes.Checked;

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        private void ExportWindow_FormClosing(object sender, FormClosingEventArgs e) { 
            // IES is checked first, then LDT; any other choice, including rdbOrg, maps to NONE.
            // This runs on every close, including Cancel and the window's close box.
            PhotometryType = rdbIes.Checked ? PhotometryType.IES : rdbLdt.Checked ? PhotometryType.LDT : PhotometryType.NONE;
        }

        /// <summary>
        /// The flag changes on each toggle rather than at close, so it keeps its last value even if
        /// the user later picks another format.
        /// </summary>
        private void chkRotateIES_CheckedChanged(object sender, EventArgs e) => RotateBy90 = chkRotateIES.Checked;

        private void btnBrowseFolders_Click(object sender, EventArgs e)
        {
            // Opens the browser at the current path when there is one; otherwise the dialog's
            // default start location is used.
            if (FolderPath != string.Empty)
            {
                folderBrowserDialog1.SelectedPath = FolderPath;
            }
            DialogResult result = folderBrowserDialog1.ShowDialog();
            if (result == DialogResult.OK)
            {
                FolderPath = folderBrowserDialog1.SelectedPath;
                tbPath.Text = folderBrowserDialog1.SelectedPath;
                
            }
        }

        private void tbPath_Leave(object sender, EventArgs e)
        {
            try
            {
                string path = tbPath.Text;
                // A relative entry is resolved against the process's current directory; for
                // example, "out" typed while the current directory is C:\work becomes C:\work\out.
                // If an ArgumentException is thrown, the box is cleared.
                if (!Path.IsPathRooted(path))
                {
                    tbPath.Text = Path.Combine(Directory.GetCurrentDirectory(), path);
                }
            }
            catch (ArgumentException)
            {
                tbPath.Text = "";
            }
        }
        private void button_SizeChanged(object sender, EventArgs e) => AlignButtons();

        private void AlignButtons()
        {
            // Right-aligns Cancel with gbMisc's right edge and places OK 4 pixels to its left,
            // with both at the lower of their two tops; for example, with a right edge of 300 and
            // widths of 75, Cancel.Left is 225 and OK.Left is 146.
            btnCancel.Left = gbMisc.Right - btnCancel.Width;
            btnOK.Left = btnCancel.Left - btnOK.Width - 4;
            int buttonTop = Math.Max(btnOK.Top, btnCancel.Top);
            btnOK.Top = buttonTop;
            btnCancel.Top = buttonTop;
        }

        protected override void Dispose(bool disposing) {
            // components owns the image list and the tooltip, so disposing it releases both.
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout and captions come from the resource file; LDT starts selected, and AcceptButton
        /// and CancelButton make Enter and Esc act like OK and Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(PhotometricFolderBrowser));
            _imageList = new ImageList(components);
            _toolTip = new ToolTip(components);
            chkRotateIES = new CheckBox();
            btnCancel = new Button();
            btnOK = new Button();
            gbOutputType = new GroupBox();
            rdbOrg = new RadioButton();
            rdbLdt = new RadioButton();
            rdbIes = new RadioButton();
            gbMisc = new GroupBox();
            tbPath = new TextBox();
            btnBrowseFolders = new Button();
            folderBrowserDialog1 = new FolderBrowserDialog();
            openFileDialog1 = new OpenFileDialog();
            gbOutputType.SuspendLayout();
            gbMisc.SuspendLayout();
            SuspendLayout();
            _imageList.ImageStream = (ImageListStreamer)resources.GetObject("_imageList.ImageStream");
            _imageList.TransparentColor = Color.Transparent;
            _imageList.Images.SetKeyName(0, "closedFolderIcon.png");
            _imageList.Images.SetKeyName(1, "openFolderIcon.png");
            resources.ApplyResources(chkRotateIES, "chkRotateIES");
            chkRotateIES.AutoEllipsis = true;
            chkRotateIES.Name = "chkRotateIES";
            _toolTip.SetToolTip(chkRotateIES, resources.GetString("chkRotateIES.ToolTip"));
            chkRotateIES.UseVisualStyleBackColor = true;
            chkRotateIES.CheckedChanged += new EventHandler(chkRotateIES_CheckedChanged);
            resources.ApplyResources(btnCancel, "btnCancel");
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Name = "btnCancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += new EventHandler(btnCancel_Click);
            btnCancel.SizeChanged += new EventHandler(button_SizeChanged);
            resources.ApplyResources(btnOK, "btnOK");
            btnOK.Name = "btnOK";
            btnOK.UseVisualStyleBackColor = true;
            btnOK.Click += new EventHandler(btnOK_Click);
            btnOK.SizeChanged += new EventHandler(button_SizeChanged);
            resources.ApplyResources(gbOutputType, "gbOutputType");
            gbOutputType.Controls.Add(rdbOrg);
            gbOutputType.Controls.Add(rdbLdt);
            gbOutputType.Controls.Add(rdbIes);
            gbOutputType.Name = "gbOutputType";
            gbOutputType.TabStop = false;
            resources.ApplyResources(rdbOrg, "rdbOrg");
            rdbOrg.AutoEllipsis = true;
            rdbOrg.Name = "rdbOrg";
            rdbOrg.UseVisualStyleBackColor = true;
            rdbOrg.CheckedChanged += new EventHandler(rdbOutputTypes_CheckedChanged);
            rdbLdt.AutoEllipsis = true;
            rdbLdt.Checked = true;
            resources.ApplyResources(rdbLdt, "rdbLdt");
            rdbLdt.Name = "rdbLdt";
            rdbLdt.TabStop = true;
            rdbLdt.UseVisualStyleBackColor = true;
            rdbLdt.CheckedChanged += new EventHandler(rdbOutputTypes_CheckedChanged);
            rdbIes.AutoEllipsis = true;
            resources.ApplyResources(rdbIes, "rdbIes");
            rdbIes.Name = "rdbIes";
            rdbIes.UseVisualStyleBackColor = true;
            rdbIes.CheckedChanged += new EventHandler(rdbOutputTypes_CheckedChanged);
            resources.ApplyResources(gbMisc, "gbMisc");
            gbMisc.Controls.Add(chkRotateIES);
            gbMisc.Name = "gbMisc";
            gbMisc.TabStop = false;
            tbPath.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            tbPath.AutoCompleteSource = AutoCompleteSource.FileSystemDirectories;
            resources.ApplyResources(tbPath, "tbPath");
            tbPath.Name = "tbPath";
            tbPath.Leave += new EventHandler(tbPath_Leave);
            resources.ApplyResources(btnBrowseFolders, "btnBrowseFolders");
            btnBrowseFolders.Name = "btnBrowseFolders";
            btnBrowseFolders.UseVisualStyleBackColor = true;
            btnBrowseFolders.Click += new EventHandler(btnBrowseFolders_Click);
            openFileDialog1.FileName = "openFileDialog1";
            AcceptButton = btnOK;
            AutoScaleMode = AutoScaleMode.None;
            CancelButton = btnCancel;
            resources.ApplyResources(this, "$this");
            Controls.Add(btnBrowseFolders);
            Controls.Add(tbPath);
            Controls.Add(btnCancel);
            Controls.Add(btnOK);
            Controls.Add(gbMisc);
            Controls.Add(gbOutputType);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "PhotometricFolderBrowser";
            ShowIcon = false;
            ShowInTaskbar = false;
            FormClosing += new FormClosingEventHandler(ExportWindow_FormClosing);
            gbOutputType.ResumeLayout(false);
            gbMisc.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
       
    }
}
