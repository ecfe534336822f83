/*
 * A fixed-size, topmost dialog for choosing one file name. Four subclasses differ only in title
 * and in whether Browse shows a save dialog or an open dialog. Filename is the text box itself, so
 * whatever is typed or picked through Browse is what the caller reads back. Path only sets the
 * folder where Browse starts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalriLio
{
    /// <summary>
    /// Asks for the file to export to (a save dialog) or to upload (an open dialog): Filename and
    /// Path are set by the caller, ShowDialog answers OK or Cancel.
    /// </summary>
    public class dlgCfgFile : Form
    {
        private TextBox txtFilename;
        private Button btnBrowse;
        private Button btnOK;
        private Button btnCancel;
        private bool save;

        public string Path { get; set; }

        public string Filename
        {
            get { return txtFilename.Text; }
            set { txtFilename.Text = value; }
        }

        public dlgCfgFile(string title, bool save)
        {
            this.save = save;
            InitializeComponent();
            this.Text = title;
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            // A SaveFileDialog accepts a name that does not exist yet, while an OpenFileDialog
            // requires an existing file by default.
            FileDialog dialog = save ? (FileDialog)new SaveFileDialog() : new OpenFileDialog();
            dialog.InitialDirectory = Path;
            dialog.FileName = Filename;
            // If the system dialog is cancelled, the name already in the box is kept.
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                Filename = dialog.FileName;
            }
        }

        private void InitializeComponent()
        {
            this.txtFilename = new TextBox();
            this.btnBrowse = new Button();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            this.txtFilename.Location = new Point(12, 12);
            this.txtFilename.Name = "txtFilename";
            this.txtFilename.Size = new Size(380, 23);
            this.btnBrowse.Location = new Point(400, 11);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new Size(80, 26);
            this.btnBrowse.Text = "Browse...";
            this.btnBrowse.Click += new EventHandler(this.btnBrowse_Click);
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(314, 50);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(80, 26);
            this.btnOK.Text = "OK";
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(400, 50);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(80, 26);
            this.btnCancel.Text = "Cancel";
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(492, 88);
            this.Controls.Add(this.txtFilename);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }

    public class dlgExportBiosCfg : dlgCfgFile
    {
        public dlgExportBiosCfg() : base("Export BIOS Configuration", true)
        {
        }
    }

    public class dlgExportBmcCfg : dlgCfgFile
    {
        public dlgExportBmcCfg() : base("Export BMC Configuration", true)
        {
        }
    }

    public class dlgExportBmcLog : dlgCfgFile
    {
        public dlgExportBmcLog() : base("Export BMC Log", true)
        {
        }
    }

    public class dlgChangeBiosCfg : dlgCfgFile
    {
        public dlgChangeBiosCfg() : base("Change BIOS Configuration", false)
        {
        }
    }
}
