/*
 * Asks for a clock's IP address. Address is null when the text is not an address.
 */
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace CommonForms
{
    class frmIPEntry : Form
    {
        /// <summary>
        /// The box runs from x 12 to 268, inside the 280-pixel client width.
        /// </summary>
        private TextBox txtAddress = new TextBox { Name = "txtAddress", Location = new Point(12, 32), Width = 256 };

        public frmIPEntry(string title, string prompt)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(280, 96);
            Controls.Add(new Label { Text = prompt, Location = new Point(12, 9), AutoSize = true });
            Controls.Add(txtAddress);
            // Because each button carries a DialogResult, clicking it closes the modal dialog with
            // that result without a handler, and AcceptButton and CancelButton map Enter and Esc
            // onto them.
            Button ok = new Button { Name = "btnOK", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(112, 62) };
            Button cancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(193, 62) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public IPAddress Address
        {
            get
            {
                IPAddress address;
                // The text is parsed afresh on each read and nothing checks it when OK is pressed,
                // so callers must test for null after OK; surrounding spaces are trimmed first,
                // and IPv6 text parses too.
                return IPAddress.TryParse(txtAddress.Text.Trim(), out address) ? address : null;
            }
        }
    }
}
