using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using EldetoUtility;
using ZalriLio;

namespace SSM_SCOM_Connector_Service
{
    /// <summary>
    /// The SSM list window. The buffers are static and exist with no window, so the sync can run
    /// without one; a window shows them anew.
    /// </summary>
    public partial class dlgMain : Form
    {
        static ListView lvSSMBuffer = new ListView();
        static ListView lvHostBuffer = new ListView();
        static ListView lvServiceBuffer = new ListView();
        static ListView lvEventBuffer = new ListView();
        static ListView lvNodePKBuffer = new ListView();
        static ListView lvSCOMdmsBuffer = new ListView();
        static ListView lvSCOMssmBuffer = new ListView();
        static ListView lvSCOMhostBuffer = new ListView();
        static ListView lvSCOMserviceBuffer = new ListView();

        static ManagementGroup m_managementGroup;
        static MonitoringConnector m_monitoringConnector;
        static IConnectorFrameworkManagement cfMgmt;
        static string Install_Dir;
        static string cfgfile = @"\cfgfile.txt";
        static string access_token;

        private TextBox txtIP;
        private TextBox txtUser;
        private TextBox txtPassword;
        private Button btnAdd;
        private Button btnDelete;
        private Button btnObjectView;
        private TabControl tabBuffers;

        public dlgMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// In debug the window also shows the host, service, event and NodePK buffers and opens
        /// the SCOM Object View.
        /// </summary>
        public void SetDebug(bool debug)
        {
            tabBuffers.Visible = debug;
            btnObjectView.Visible = debug;
            ClientSize = new Size(ClientSize.Width, debug ? 520 : 280);
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            ListViewItem newSSM = new ListViewItem(txtIP.Text);
            newSSM.SubItems.Add(txtUser.Text);
            newSSM.SubItems.Add(AEScrypto.Encrypt(txtPassword.Text));
            newSSM.SubItems.Add("NA");
            newSSM.SubItems.Add("NA");
            lvSSMBuffer.Items.Add(newSSM);
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            while (lvSSMBuffer.SelectedItems.Count > 0)
            {
                lvSSMBuffer.Items.Remove(lvSSMBuffer.SelectedItems[0]);
            }
        }

        private void btnObjectView_Click(object sender, EventArgs e)
        {
            new dlgSCOMObjectView(this).ShowDialog();
        }

        private static ListView NewBuffer(string name)
        {
            ListView buffer = new ListView();
            buffer.Name = name;
            buffer.Dock = DockStyle.Fill;
            buffer.FullRowSelect = true;
            buffer.View = View.Details;
            return buffer;
        }

        private TextBox NewTextBox(string name, string label, int left)
        {
            Label caption = new Label();
            caption.Text = label;
            caption.Location = new Point(left, 8);
            caption.Size = new Size(130, 20);
            TextBox textBox = new TextBox();
            textBox.Name = name;
            textBox.Location = new Point(left, 30);
            textBox.Size = new Size(130, 23);
            this.Controls.Add(caption);
            this.Controls.Add(textBox);
            return textBox;
        }

        private Button NewButton(string name, string text, Point location, int width, EventHandler click)
        {
            Button button = new Button();
            button.Name = name;
            button.Text = text;
            button.Location = location;
            button.Size = new Size(width, 26);
            button.Click += click;
            this.Controls.Add(button);
            return button;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.txtIP = NewTextBox("txtIP", "IP", 10);
            this.txtUser = NewTextBox("txtUser", "User", 150);
            this.txtPassword = NewTextBox("txtPassword", "Password", 290);
            this.txtPassword.UseSystemPasswordChar = true;
            this.btnAdd = NewButton("btnAdd", "Add", new Point(430, 29), 75, this.btnAdd_Click);
            this.btnDelete = NewButton("btnDelete", "Delete", new Point(515, 29), 75, this.btnDelete_Click);
            this.btnObjectView = NewButton("btnObjectView", "SCOM Object View", new Point(10, 485), 160, this.btnObjectView_Click);
            lvSSMBuffer = NewBuffer("lvSSMBuffer");
            lvSSMBuffer.Dock = DockStyle.None;
            lvSSMBuffer.Location = new Point(10, 65);
            lvSSMBuffer.Size = new Size(620, 200);
            this.Controls.Add(lvSSMBuffer);
            // 
            // tabBuffers: the host, service, event and NodePK buffers, shown in debug
            // 
            this.tabBuffers = new TabControl();
            this.tabBuffers.Location = new Point(10, 275);
            this.tabBuffers.Size = new Size(620, 200);
            lvHostBuffer = NewBuffer("lvHostBuffer");
            lvServiceBuffer = NewBuffer("lvServiceBuffer");
            lvEventBuffer = NewBuffer("lvEventBuffer");
            lvNodePKBuffer = NewBuffer("lvNodePKBuffer");
            string[] titles = { "Hosts", "Services", "Events", "NodePKs" };
            ListView[] buffers = { lvHostBuffer, lvServiceBuffer, lvEventBuffer, lvNodePKBuffer };
            for (int i = 0; i < buffers.Length; i++)
            {
                TabPage page = new TabPage(titles[i]);
                page.Controls.Add(buffers[i]);
                this.tabBuffers.TabPages.Add(page);
            }
            this.Controls.Add(this.tabBuffers);
            // 
            // dlgMain
            // 
            this.ClientSize = new Size(640, 280);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "dlgMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "SSM Servers";
            this.Load += new EventHandler(this.dlgMain_Load);
            this.FormClosing += new FormClosingEventHandler(this.dlgMain_FormClosing);
            this.SetDebug(false);
            this.ResumeLayout(false);
        }
    }
}
