/*
 * Logs in to a clock through its connection. With tryAdmin or tryRelogin the credentials it was
 * given are tried as soon as it is shown, closing with OK when they are accepted; otherwise, or
 * when they are refused, the user enters them and presses Login.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CommonForms
{
    class frmLogin : Form
    {
        /// <summary>
        /// The caller sets these before showing the form, and each login attempt overwrites them
        /// from the boxes, so after OK they hold the accepted credentials.
        /// </summary>
        public string username;
        public string authPass;
        public string privPass;
        /// <summary>
        /// Either flag alone makes Shown try the supplied credentials at once; here both have the
        /// same effect.
        /// </summary>
        public bool tryAdmin;
        public bool tryRelogin;

        private Comms.ClockConnection conn;
        private TextBox txtUsername = new TextBox { Name = "txtUsername" };
        private TextBox txtAuthPass = new TextBox { Name = "txtAuthPass", UseSystemPasswordChar = true };
        private TextBox txtPrivPass = new TextBox { Name = "txtPrivPass", UseSystemPasswordChar = true };
        private Label lblMessage = new Label { Name = "lblMessage", Location = new Point(12, 96), Size = new Size(296, 20) };
        /// <summary>
        /// This button has no DialogResult, so pressing it never closes the form by itself; only a
        /// successful login does.
        /// </summary>
        private Button btnOK = new Button { Name = "btnOK", Text = "Login", Location = new Point(152, 122) };

        public frmLogin(Comms.ClockConnection conn)
        {
            this.conn = conn;
            Text = "Login";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(320, 156);
            TextBox[] boxes = { txtUsername, txtAuthPass, txtPrivPass };
            string[] labels = { "User name", "Auth password", "Priv password" };
            // Rows are 28 pixels apart, so the third label sits at y 68 and its box at y 65.
            for (int i = 0; i < boxes.Length; i++)
            {
                Controls.Add(new Label { Text = labels[i], Location = new Point(12, 12 + i * 28), AutoSize = true });
                boxes[i].Location = new Point(120, 9 + i * 28);
                boxes[i].Width = 188;
                Controls.Add(boxes[i]);
            }
            Controls.Add(lblMessage);
            Button cancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(233, 122) };
            Controls.Add(btnOK);
            Controls.Add(cancel);
            AcceptButton = btnOK;
            CancelButton = cancel;
            btnOK.Click += (s, e) => login();
            Shown += frmLogin_Shown;
        }

        private void frmLogin_Shown(object sender, EventArgs e)
        {
            txtUsername.Text = username;
            txtAuthPass.Text = authPass;
            txtPrivPass.Text = privPass;
            // The boxes are filled first because login reads its credentials back from them; a
            // null username skips the automatic try, and a refusal leaves the form open showing
            // the message.
            if ((tryAdmin || tryRelogin) && username != null) login();
        }

        private void login()
        {
            username = txtUsername.Text;
            authPass = txtAuthPass.Text;
            privPass = txtPrivPass.Text;
            // Waiting on Result blocks the UI thread until the pool task ends; errors come back as
            // FAILED rather than exceptions, and with no token CANCELLED only follows a cancel
            // elsewhere.
            Comms.Result res = conn.Login(username, authPass, privPass, CancellationToken.None).Result;
            if (res == Comms.Result.SUCCESS)
            {
                DialogResult = DialogResult.OK;
            }
            else
            {
                lblMessage.Text = "Login refused.";
            }
        }
    }
}
