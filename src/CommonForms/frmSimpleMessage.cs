/*
 * A small question dialog with an icon, a message and two buttons: the first answers Yes, the
 * second No.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CommonForms
{
    class frmSimpleMessage : Form
    {
        public frmSimpleMessage(Icon icon, string title, string message, string button1, string button2)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(360, 120);
            // The icon is drawn as a 32 by 32 bitmap, so a null icon throws here.
            Controls.Add(new PictureBox { Image = icon.ToBitmap(), Location = new Point(12, 12), Size = new Size(32, 32) });
            // The message wraps inside a fixed 292 by 60 area, so longer text is clipped.
            Controls.Add(new Label { Text = message, Location = new Point(56, 12), Size = new Size(292, 60) });
            Button yes = new Button { Name = "btnYes", Text = button1, DialogResult = DialogResult.Yes, Location = new Point(192, 84) };
            Button no = new Button { Name = "btnNo", Text = button2, DialogResult = DialogResult.No, Location = new Point(273, 84) };
            Controls.Add(yes);
            Controls.Add(no);
            // Enter answers Yes and Esc answers No.
            AcceptButton = yes;
            CancelButton = no;
        }
    }
}
