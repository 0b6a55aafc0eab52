/*
 * Waits for a clock to announce itself on AnnouncePort (as a clock does when it starts), then
 * closes with OK and the clock in info; Cancel stops waiting.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace UniversalUpgradeTool
{
    /// <summary>
    /// The dialog sets info on its own thread just before DialogResult becomes OK, so info stays
    /// null whenever it ends by Cancel.
    /// </summary>
    class UpgradeListener : Form
    {
        public Comms.ClockConnectionInfo info;
        /// <summary>
        /// The listening thread creates this client. The FormClosed handler closes it, which makes
        /// the blocked Receive throw and so ends that thread through the catch.
        /// </summary>
        private UdpClient udp;

        public UpgradeListener(Archive.BeltaraArchive firmwareSet)
        {
            Text = "Waiting for clock";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(320, 90);
            Controls.Add(new Label { Text = string.Format("Power up the clock to upgrade.\nWaiting for it to announce itself ({0} firmware sections ready).", firmwareSet.sections.Count), Location = new Point(12, 12), Size = new Size(296, 40) });
            Button cancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(233, 58) };
            Controls.Add(cancel);
            CancelButton = cancel;
            // The thread starts on Shown rather than in the constructor so that the window handle
            // exists before the thread calls BeginInvoke. As a background thread it does not keep
            // the process alive.
            Shown += (s, e) => new Thread(listen) { IsBackground = true }.Start();
            FormClosed += (s, e) => udp?.Close();
        }

        private void listen()
        {
            try
            {
                udp = new UdpClient();
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, Comms.CommsSettings.AnnouncePort));
                Comms.ClockConnectionInfo announced = null;
                // Datagrams that ClockConnectionInfo.Parse rejects give null and are skipped, so
                // only the first one that parses ends the wait.
                while (announced == null)
                {
                    IPEndPoint from = null;
                    announced = Comms.ClockConnectionInfo.Parse(Encoding.UTF8.GetString(udp.Receive(ref from)));
                }
                // The result is handed to the form's thread, where setting DialogResult closes the
                // modal dialog and returns OK to ShowDialog.
                BeginInvoke(new MethodInvoker(() =>
                {
                    info = announced;
                    DialogResult = DialogResult.OK;
                }));
            }
            catch (Exception)
            {
                // the socket is closed when the dialog closes
            }
        }
    }
}
