/*
 * A modal dialog that registers the program. The key must be an RSA SHA-1 signature over the
 * name's UTF-8 bytes, verified against the embedded public key. On OK, a valid pair is stored in
 * the server's config and saved to the file given at construction. The server is then marked valid
 * and the main form's Register menu item is disabled. An invalid pair only shows a message.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace PIMWeb
{
    public class LicenseForm : System.Windows.Forms.Form
    {
        // A key is the signature of the registered name; only its public half is here.
        private const string publicKey =
            "<RSAKeyValue><Modulus>tgNcdawmzB6uaS7RiJB5Q3H3jCq+862MJsN9cxLXJcLENG4MIOlr7SWtS1uZNezIKQhn8IBJlG5yvDyfhR5AiWo4QRw7j8cPOKK6dDV5h8Nbd6D97pq/XKkC+ZeIDi4P4J3RNzrxVB1shgrLleSPeJRgxLCAv+A40sZ3A8b/ii8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private PIMServer server;
        private string configFile;
        private System.Windows.Forms.Label nameLabel;
        private System.Windows.Forms.Label keyLabel;
        private System.Windows.Forms.TextBox nameTextBox;
        private System.Windows.Forms.TextBox keyTextBox;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;

        public LicenseForm(PIMServer s, string filename)
        {
            server = s;
            configFile = filename;
            // InitializeComponent fills the name box from server.config, so server must be
            // assigned first.
            InitializeComponent();
        }

        /// <summary>
        /// Gives false instead of throwing for null or empty input, a key that is not Base64, or
        /// any crypto error. The signature covers the exact name bytes, so a change of case or a
        /// trailing space fails.
        /// </summary>
        public static bool validKey(string regName, string licenseKey)
        {
            if (regName == null || licenseKey == null || regName.Length == 0 || licenseKey.Length == 0)
                return (false);
            try
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(publicKey);
                return (rsa.VerifyData(Encoding.UTF8.GetBytes(regName), "SHA1", Convert.FromBase64String(licenseKey)));
            }
            catch (Exception)
            {
                return (false);
            }
        }

        private void InitializeComponent()
        {
            this.nameLabel = new System.Windows.Forms.Label();
            this.keyLabel = new System.Windows.Forms.Label();
            this.nameTextBox = new System.Windows.Forms.TextBox();
            this.keyTextBox = new System.Windows.Forms.TextBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            this.nameLabel.Location = new System.Drawing.Point(12, 15);
            this.nameLabel.Size = new System.Drawing.Size(60, 20);
            this.nameLabel.Text = "Name:";
            this.keyLabel.Location = new System.Drawing.Point(12, 45);
            this.keyLabel.Size = new System.Drawing.Size(60, 20);
            this.keyLabel.Text = "Key:";
            this.nameTextBox.Location = new System.Drawing.Point(80, 12);
            this.nameTextBox.Size = new System.Drawing.Size(280, 20);
            this.nameTextBox.Text = server.config.regName;
            this.keyTextBox.Location = new System.Drawing.Point(80, 42);
            this.keyTextBox.Size = new System.Drawing.Size(280, 20);
            this.okButton.Location = new System.Drawing.Point(200, 75);
            this.okButton.Size = new System.Drawing.Size(75, 25);
            this.okButton.Text = "OK";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(285, 75);
            this.cancelButton.Size = new System.Drawing.Size(75, 25);
            this.cancelButton.Text = "Cancel";
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(374, 112);
            this.Controls.Add(this.nameLabel);
            this.Controls.Add(this.keyLabel);
            this.Controls.Add(this.nameTextBox);
            this.Controls.Add(this.keyTextBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Register PIMWeb";
            this.ResumeLayout(false);
        }

        private void okButton_Click(object sender, System.EventArgs e)
        {
            if (!validKey(nameTextBox.Text, keyTextBox.Text))
            {
                MessageBox.Show(this, "The name or key is not valid.", "Register PIMWeb");
                return;
            }
            server.config.regName = nameTextBox.Text;
            server.config.licenseKey = keyTextBox.Text;
            server.saveConfig(configFile);
            server.validKey = true;
            server.mainForm.licenseMenuItem.Enabled = false;
            // Setting DialogResult closes the dialog opened by ShowDialog; the error path returns
            // without it, so the dialog stays open.
            this.DialogResult = System.Windows.Forms.DialogResult.OK;
        }
    }
}
