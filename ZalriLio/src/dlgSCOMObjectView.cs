/*
 * Shows a fixed list of class names in a drop-down and fills a details-view list with the objects
 * of the chosen class through the static dlgMain.ListClassObjects. Setting the first entry on Load
 * raises the selection handler, so the list is filled as soon as the dialog opens.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SSM_SCOM_Connector_Service;

namespace ZalriLio
{
    public class dlgSCOMObjectView : Form
    {
        dlgMain parent;

        private IContainer components = null;
        private ComboBox comboClass;
        private ListView lvSCOMObjects;

        public dlgSCOMObjectView()
        {
            InitializeComponent();
        }

        public dlgSCOMObjectView(dlgMain parent) : this()
        {
            this.parent = parent;
        }

        private void comboClass_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The combo is off while the list loads, so a new choice can't start a second load;
            // finally turns it back on even if loading throws.
            comboClass.Enabled = false;

            try
            {
                dlgMain.ListClassObjects(comboClass.Text, ref lvSCOMObjects);

            }
            finally
            {
                comboClass.Enabled = true;

            }
        }

        private void dlgSCOMObjectView_Load(object sender, EventArgs e)
        {
            // The selection starts at -1, so choosing index 0 counts as a change and raises
            // comboClass_SelectedIndexChanged.
            comboClass.SelectedIndex = 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(dlgSCOMObjectView));
            this.comboClass = new ComboBox();
            this.lvSCOMObjects = new ListView();
            this.SuspendLayout();
            // 
            // comboClass
            // 
            this.comboClass.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboClass.FormattingEnabled = true;
            this.comboClass.Items.AddRange(new object[] {
                "Eldeto.Server.SSM",
                "Eldeto.Server.Host",
                "Eldeto.Server.Service",
                "Eldeto.Server.DCMS.SSMDeviceGroup",
                "Eldeto.Server.DMS",
                "Microsoft.Windows.Computer"});
            this.comboClass.Location = new Point(457, 12);
            this.comboClass.Name = "comboClass";
            this.comboClass.Size = new Size(189, 27);
            this.comboClass.TabIndex = 38;
            this.comboClass.SelectedIndexChanged += new EventHandler(this.comboClass_SelectedIndexChanged);
            // 
            // lvSCOMObjects
            // 
            this.lvSCOMObjects.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lvSCOMObjects.FullRowSelect = true;
            this.lvSCOMObjects.Location = new Point(0, 45);
            this.lvSCOMObjects.Name = "lvSCOMObjects";
            this.lvSCOMObjects.Size = new Size(658, 291);
            this.lvSCOMObjects.TabIndex = 39;
            this.lvSCOMObjects.UseCompatibleStateImageBehavior = false;
            this.lvSCOMObjects.View = View.Details;
            // 
            // dlgSCOMObjectView
            // 
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new Size(658, 336);
            this.Controls.Add(this.lvSCOMObjects);
            this.Controls.Add(this.comboClass);
            this.Font = new Font("Calibri", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "dlgSCOMObjectView";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "SCOM Object View";
            this.TopMost = true;
            this.Load += new EventHandler(this.dlgSCOMObjectView_Load);
            this.ResumeLayout(false);
        }
    }
}
