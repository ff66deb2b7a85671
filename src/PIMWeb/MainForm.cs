/*
 * The main window. It creates the server, loads the config from the program's folder (saving it
 * back when loading fails), starts the server and shows its port. A WinForms timer calls the
 * server's poll every 100 ms on the UI thread. File opens the registration dialog or closes the
 * window, and closing stops the timer and then the server.
 */
using System;
using System.Windows.Forms;

namespace PIMWeb
{
    public class MainForm : System.Windows.Forms.Form
    {
        public PIMServer server;
        public string configFile = Application.StartupPath + "/pimweb.xml";
        public System.Windows.Forms.MenuItem licenseMenuItem;
        private System.Windows.Forms.MainMenu mainMenu;
        private System.Windows.Forms.MenuItem fileMenuItem;
        private System.Windows.Forms.MenuItem exitMenuItem;
        private System.Windows.Forms.Label portLabel;
        private System.Windows.Forms.Timer pollTimer;

        public MainForm()
        {
            InitializeComponent();
            server = new PIMServer();
            // The registration dialog reaches licenseMenuItem through server.mainForm, so this
            // link is set here.
            server.mainForm = this;
            if (server.loadConfig(configFile) == false)
                server.saveConfig(configFile);
            server.startPIMServer();
            portLabel.Text = "Serving on port " + server.config.port;
            pollTimer.Start();
        }

        private void InitializeComponent()
        {
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.fileMenuItem = new System.Windows.Forms.MenuItem();
            this.licenseMenuItem = new System.Windows.Forms.MenuItem();
            this.exitMenuItem = new System.Windows.Forms.MenuItem();
            this.portLabel = new System.Windows.Forms.Label();
            this.pollTimer = new System.Windows.Forms.Timer();
            this.SuspendLayout();
            this.mainMenu.MenuItems.Add(this.fileMenuItem);
            this.fileMenuItem.Text = "&File";
            this.fileMenuItem.MenuItems.Add(this.licenseMenuItem);
            this.fileMenuItem.MenuItems.Add(this.exitMenuItem);
            this.licenseMenuItem.Text = "&Register...";
            this.licenseMenuItem.Click += new System.EventHandler(this.licenseMenuItem_Click);
            this.exitMenuItem.Text = "E&xit";
            this.exitMenuItem.Click += new System.EventHandler(this.exitMenuItem_Click);
            this.portLabel.Location = new System.Drawing.Point(12, 20);
            this.portLabel.Size = new System.Drawing.Size(260, 20);
            this.pollTimer.Interval = 100;
            this.pollTimer.Tick += new System.EventHandler(this.pollTimer_Tick);
            this.ClientSize = new System.Drawing.Size(284, 60);
            this.Controls.Add(this.portLabel);
            this.Menu = this.mainMenu;
            this.Text = "PIMWeb";
            this.ResumeLayout(false);
        }

        private void pollTimer_Tick(object sender, System.EventArgs e)
        {
            server.pollServer();
        }

        private void licenseMenuItem_Click(object sender, System.EventArgs e)
        {
            LicenseForm licenseForm = new LicenseForm(server, configFile);
            licenseForm.ShowDialog(this);
        }

        private void exitMenuItem_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // The timer stops first so that no tick polls a server that is already stopped.
            pollTimer.Stop();
            server.stopPIMServer();
            base.OnClosed(e);
        }

        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
