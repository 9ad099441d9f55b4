/*
 * Collects a user name and password and, on OK, rejects an empty user name, writes the trimmed
 * name and the password into APICredentials, then calls MiveviaAPIClient.Login with them. Only an
 * HTTP 200 answer sets DialogResult.OK and closes the form. Any other status leaves the form open
 * with the reason in the message label. Cancel closes the form with DialogResult.Cancel through
 * CancelButton, and loginRequired only changes the opening prompt.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace SyneDex
{
    /// <summary>
    /// Asks for the Mivevia user name and password, stores them and logs in.
    /// </summary>
    public class Credentials : Form
    {
        private readonly TextBox userNameBox = new TextBox { Location = new Point(110, 38), Width = 220 };
        private readonly TextBox passwordBox = new TextBox { Location = new Point(110, 70), Width = 220, UseSystemPasswordChar = true };
        private readonly Label message = new Label { Location = new Point(12, 10), Size = new Size(320, 22) };

        public Credentials(bool loginRequired)
        {
            Text = "Mivevia Credentials";
            ClientSize = new Size(345, 145);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            message.Text = loginRequired ? "Please log in to Mivevia to continue." : "Enter your Mivevia user name and password.";
            // The name is filled in from storage, while the password box always starts empty.
            userNameBox.Text = APICredentials.StoredUserName;
            var ok = new Button { Text = "OK", Location = new Point(170, 108) };
            var cancel = new Button { Text = "Cancel", Location = new Point(255, 108), DialogResult = DialogResult.Cancel };
            ok.Click += OK_Click;
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[]
            {
                message,
                new Label { Text = "User name", Location = new Point(12, 41), AutoSize = true }, userNameBox,
                new Label { Text = "Password", Location = new Point(12, 73), AutoSize = true }, passwordBox,
                ok, cancel
            });
        }

        private void OK_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(userNameBox.Text))
            {
                message.Text = "Please enter a user name.";
                return;
            }
            // Both values are stored before the login call, so they stay stored even when the
            // login fails.
            APICredentials.StoredUserName = userNameBox.Text.Trim();
            APICredentials.storedPassword = passwordBox.Text;
            var status = MiveviaAPIClient.Login(APICredentials.StoredUserName, APICredentials.storedPassword);
            if (status == HttpStatusCode.OK)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // A 401 answer gets a plain wrong-credentials text; every other status is shown by
                // its enum name, for example "Login failed: NotFound.".
                message.Text = status == HttpStatusCode.Unauthorized ? "Login failed: wrong user name or password." : $"Login failed: {status}.";
            }
        }
    }
}
