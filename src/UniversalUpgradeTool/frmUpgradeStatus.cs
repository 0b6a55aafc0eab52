/*
 * Shows the progress of an upgrade run: the clock being upgraded, the parts being sent, step and
 * overall progress, and one button (Cancel during the run, OK once the summary is shown) whose
 * press is handed to CancelRequested. Its methods are called from the worker thread and marshal
 * themselves onto the form's thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UniversalUpgradeTool
{
    public class frmUpgradeStatus : Form
    {
        /// <summary>
        /// Carries the button's caption and the message to the handler, which may change them.
        /// </summary>
        public class CancelRequestEventArgs : EventArgs
        {
            public string ButtonText;
            public string MsgText;
            public bool ButtonEnabled = true;
            public bool CanClose;
        }

        public event EventHandler<CancelRequestEventArgs> CancelRequested;

        private int count;
        private int current;
        private int sectionSize;
        private string target;
        private Label lblTarget = new Label { Name = "lblTarget", Location = new Point(12, 12), Size = new Size(416, 20) };
        private Label lblVersions = new Label { Name = "lblVersions", Location = new Point(12, 36), Size = new Size(416, 20) };
        private Label lblSection = new Label { Name = "lblSection", Location = new Point(12, 60), Size = new Size(416, 20) };
        private ProgressBar pbSection = new ProgressBar { Location = new Point(12, 84), Size = new Size(416, 16) };
        private ProgressBar pbTotal = new ProgressBar { Location = new Point(12, 108), Size = new Size(416, 16) };
        private Label lblStatus = new Label { Name = "lblStatus", Location = new Point(12, 132), Size = new Size(416, 48) };
        private Button btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Location = new Point(353, 186) };

        public frmUpgradeStatus(int count)
        {
            this.count = count;
            Text = "Upgrade";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new Size(440, 220);
            Controls.AddRange(new Control[] { lblTarget, lblVersions, lblSection, pbSection, pbTotal, lblStatus, btnCancel });
            btnCancel.Click += btnCancel_Click;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            CancelRequestEventArgs args = new CancelRequestEventArgs { ButtonText = btnCancel.Text, MsgText = lblStatus.Text };
            CancelRequested?.Invoke(this, args);
            btnCancel.Text = args.ButtonText;
            btnCancel.Enabled = args.ButtonEnabled;
            lblStatus.Text = args.MsgText;
            if (args.CanClose) Close();
        }

        private void ui(Action action)
        {
            if (IsDisposed) return;
            if (InvokeRequired) Invoke(action);
            else action();
        }

        /// <summary>
        /// Starts the next clock.
        /// </summary>
        public void setup(string target)
        {
            this.target = target;
            ui(() =>
            {
                current++;
                lblTarget.Text = string.Format("{0} of {1}: {2}", current, count, target);
                lblVersions.Text = lblSection.Text = "";
                pbSection.Value = pbTotal.Value = 0;
            });
        }

        /// <summary>
        /// Shows a result; the final one is the run's summary, after which the button reads OK.
        /// </summary>
        public void status(bool final, string message)
        {
            ui(() =>
            {
                lblStatus.Text = message;
                if (final)
                {
                    btnCancel.Text = "OK";
                    btnCancel.Enabled = true;
                }
            });
        }

        public void update(string message)
        {
            ui(() => lblSection.Text = message);
        }

        public void update(string versions, int totalBytes)
        {
            ui(() =>
            {
                lblVersions.Text = versions;
                pbTotal.Maximum = Math.Max(totalBytes, 1);
                pbTotal.Value = 0;
            });
        }

        public void section(string description, int size)
        {
            sectionSize = size;
            ui(() =>
            {
                lblSection.Text = description;
                pbSection.Maximum = Math.Max(size, 1);
                pbSection.Value = 0;
            });
        }

        public void section_done()
        {
            ui(() =>
            {
                pbSection.Value = pbSection.Maximum;
                pbTotal.Value = Math.Min(pbTotal.Maximum, pbTotal.Value + sectionSize);
            });
        }

        /// <summary>
        /// Progress of the file being sent.
        /// </summary>
        public void on_progress(int sent, int total)
        {
            ui(() => pbSection.Value = Math.Min(pbSection.Maximum, sent));
        }

        public void logSkip()
        {
            ObmeLix.Logger.debug?.dprint("{0}: skipped", target);
        }

        public void logResult(bool ok)
        {
            ObmeLix.Logger.debug?.dprint("{0}: {1}", target, ok ? "upgraded" : "failed");
        }
    }
}
