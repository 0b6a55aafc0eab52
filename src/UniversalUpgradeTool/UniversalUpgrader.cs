/*
 * Loads a firmware archive, either from a trailer appended to the running executable or from a
 * file the user picks, lists its sections, and upgrades the clocks chosen in the discovery list.
 * Discovery, the clock list's input events and manual address entry are handled by a
 * DiscoveryHelper built in the constructor. The upgrade runs one clock at a time on a background
 * task, and dialogs are shown on the UI thread through Invoke. The status window's button handler
 * shares two cancellation sources with that task, so the user can stop after the current step or
 * abort at once. A continuation reports totals, clears both sources and re-enables the buttons.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;

namespace UniversalUpgradeTool
{
    public partial class UniversalUpgrader : Form
    {
        /// <summary>
        /// Cooperative cancel: the worker checks it between clocks and steps, so the current
        /// operation still finishes. It is created per upgrade run and set back to null by the
        /// run's continuation.
        /// </summary>
        private CancellationTokenSource cancelJob;
        /// <summary>
        /// Hard abort: passed into plan.execute and the final Close so work in progress stops. A
        /// null value tells statusCancelRequested that no run is active.
        /// </summary>
        private CancellationTokenSource forceCancel;
        private Comms.DiscoveryHelper discoHelper;

        /// <summary>
        /// Starts empty and is filled by check_for_attached_firmware or btnLoad_Click. Upgrade
        /// plans read its sections, and force mode may set every section's enabled flag.
        /// </summary>
        Archive.BeltaraArchive firmwareSet = new Archive.BeltaraArchive();

        public UniversalUpgrader()
        {
            InitializeComponent();

            // The helper gets the list view and Discover button so it can fill the list and manage
            // the button itself. Its events route back here: a double click starts an upgrade just
            // as the Upgrade button does, and only while that button is enabled.
            discoHelper = new Comms.DiscoveryHelper(this, lvClocks, btnDiscover);
            discoHelper.SelectionChanged += update_selected_clock_info;
            discoHelper.DoubleClickSelect += (s, e) => { if (btnUpgrade.Enabled) btnUpgrade_Click(s, e); };
            discoHelper.AddSelected += AddClock_Click;
            discoHelper.clear_list();
            // The archive is still empty here, so this only clears the firmware list box.
            update_available_firmware();
            Text = string.Format("{0} {1}", Program.Title, Program.Version);
            lvClocks.Click += discoHelper.lvClocks_Click;
            lvClocks.KeyPress += discoHelper.lvClocks_KeyPress;
            lvClocks.ItemSelectionChanged += discoHelper.lvClocks_ItemSelectionChanged;
            lvClocks.DoubleClick += discoHelper.lvClocks_DoubleClick;
            lvClocks.Resize += discoHelper.lvClocks_Resize;
            btnDiscover.Click += discoHelper.btnDiscover_Click;
        }

        private void btnQuit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Drives the status window's single button as a three-step state machine keyed on its
        /// caption. OK means the run has finished and the window may close. Cancel requests a
        /// cooperative stop and relabels the button Force. Force asks for confirmation and then
        /// triggers the hard abort.
        /// </summary>
        public void statusCancelRequested(object sender, frmUpgradeStatus.CancelRequestEventArgs eventArgs)
        {
            if (eventArgs.ButtonText.ToUpper() == "OK")
            {
                eventArgs.CanClose = true;
            }
            else if (eventArgs.ButtonText.ToUpper() == "CANCEL")
            {
                cancelJob?.Cancel();
                eventArgs.MsgText = "Completing current operation.";
                eventArgs.ButtonText = "Force";
            }
            else if (eventArgs.ButtonText.ToUpper() == "FORCE")
            {
                CommonForms.frmSimpleMessage confirm = new CommonForms.frmSimpleMessage(SystemIcons.Warning, "Force Cancel", "Force cancelation of update?" + Environment.NewLine + "May leave clock in undefined state.", "Yes", "No");
                DialogResult cancelRes = confirm.ShowDialog();
                // forceCancel is null once the run's continuation has cleared it, so the window
                // may close whatever the dialog answer was.
                if (forceCancel == null) eventArgs.CanClose = true;
                else if (cancelRes == DialogResult.Yes)
                {
                    forceCancel?.Cancel();
                    eventArgs.MsgText = "Aborting operation now.";
                    // Disabled so the abort cannot be requested twice while the worker winds down.
                    eventArgs.ButtonEnabled = false;
                }
                }
            }

        /// <summary>
        /// Holding Ctrl while clicking sets force mode and holding Alt skips the DHCP check.
        /// Targets come from the checked rows, then from the selected row, then from the listener
        /// dialog, in that order of fallback.
        /// </summary>
        private void btnUpgrade_Click(object sender, EventArgs e)
        {
            bool force = false;
            bool skipDHCP = false;
            if ((Control.ModifierKeys & Keys.Control) == Keys.Control) force = true;
            if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt) skipDHCP = true;

            List<Comms.ClockConnectionInfo> targets = new List<Comms.ClockConnectionInfo>();
            foreach(ListViewItem item in lvClocks.Items)
            {
                if(item.Checked)
                {
                    Comms.ClockConnectionInfo conn = (Comms.ClockConnectionInfo)item.Tag;
                    // Entries whose Protocol is 99 are never added as targets, whether checked or
                    // selected.
                    if (conn.Protocol != 99) targets.Add(conn);
                }
            }
            // Only used when nothing usable is checked, and with MultiSelect off there is at most
            // one selected row.
            if((targets.Count == 0) && (lvClocks.SelectedIndices.Count > 0))
            {
                Comms.ClockConnectionInfo conn = (Comms.ClockConnectionInfo)lvClocks.SelectedItems[0].Tag;
                if (conn.Protocol != 99) targets.Add(conn);
            }
            bool noDisco = false;
            if(targets.Count == 0)
            {
                UpgradeListener listen = new UpgradeListener(firmwareSet);
                if (listen.ShowDialog() == DialogResult.Cancel) return;
                if(listen.info != null)
                {
                    // A clock supplied by the listener dialog skips the broadcast warning and the
                    // discovery Ping further down.
                    noDisco = true;
                    targets.Add(listen.info);
                }
            }
            if(targets.Count > 0)
            {
                btnUpgrade.Enabled = false;
                btnDiscover.Enabled = false;
                cancelJob = new CancellationTokenSource();
                forceCancel = new CancellationTokenSource();
                var token = cancelJob.Token;
                var fToken = forceCancel.Token;
                var status = new frmUpgradeStatus(targets.Count);
                status.CancelRequested += statusCancelRequested;
                status.Show();
                // Locals captured by the worker lambda. The counters are read by the continuation
                // after the loop ends. The credentials from the last accepted login are offered to
                // later clocks' login dialogs.
                bool selected = false;
                int total = 0;
                int errors = 0;
                int upgraded = 0;
                string username = null;
                string authPass = null;
                string privPass = null;
                bool broadcastOK = false;
                
                Task.Factory.StartNew(() => {
                    foreach (Comms.ClockConnectionInfo clockInfo in targets)
                    {
                        if (token.IsCancellationRequested || fToken.IsCancellationRequested) break;
                        // Once the user accepts the warning, broadcastOK stays true, so later
                        // broadcast-only clocks are not warned again and their connections get the
                        // flag too.
                        if (clockInfo.BroadcastOnly && !noDisco)
                        {
                            DialogResult res = DialogResult.Cancel;
                            Invoke(new MethodInvoker(() => { res = MessageBox.Show(status, "Attempting to upgrade a clock using broadcast messaging" + Environment.NewLine + "may cause disruption to other clocks on the same network.", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning); }));
                            if (res == DialogResult.Cancel)
                            {
                                status.setup("Connection");
                                status.status(false, "Skipping broadcast upgrade");
                                status.update("Skipping broadcast upgrade");
                                status.logSkip();
                                continue;
                            }
                            broadcastOK = true;
                        }
                        UpgradePlan plan = new UpgradePlan(this);
                        if (!noDisco)
                        {
                            // Blocks the worker thread for up to 5000 ms. A clock that does not
                            // answer is skipped before total is counted, so it appears in no
                            // summary figure.
                            Comms.ClockConnectionInfo newInfo = discoHelper.disco.Ping(clockInfo, 5000, token).Result;
                            clockInfo.update_login_info(newInfo);
                            if (token.IsCancellationRequested || fToken.IsCancellationRequested) break;
                            if (newInfo == null) continue;

                        }
                        total++;
                        // Force with a multi-section archive enables every section once per run.
                        // The selected flag keeps this from repeating for each clock.
                        if (force && !selected && firmwareSet.sections.Count > 1)
                        {
                            firmwareSet.sections.ForEach((x) =>
                            {
                                x.enabled = true;
                            });
                            selected = true;
                        }
                        // A false result from develop means the archive holds nothing for this
                        // clock. The clock still counts in total, so it is reported as skipped.
                        if (!plan.develop(clockInfo, firmwareSet, force))
                        {
                            status.setup(plan.targetDescription);
                            status.status(false, "No relevant firmware");
                            status.update("No relevant firmware");
                            status.logSkip();
                        } else
                        {
                            Comms.ClockConnection conn = discoHelper.disco.GetClockConnection(clockInfo);
                            if (conn != null)
                            {
                                conn.BroadcastOK = broadcastOK;
                                conn.RefreshMetadata(token).Wait();
                                if (token.IsCancellationRequested || fToken.IsCancellationRequested)
                                {
                                    conn.Close(CancellationToken.None);
                                    break;
                                }
                                CommonForms.frmLogin login = new CommonForms.frmLogin(conn);
                                if (username != null)
                                {
                                    login.username = username;
                                    login.authPass = authPass;
                                    login.privPass = privPass;
                                    login.tryAdmin = true;
                                }
                                DialogResult loginResult = DialogResult.Cancel;
                                // The login form is a dialog owned by the status window, so it
                                // must be shown on the UI thread; the worker waits for the result
                                // through Invoke.
                                Invoke(new MethodInvoker(() => { loginResult = login.ShowDialog(status); }));
                                if (loginResult == DialogResult.OK)
                                {
                                    status.setup(plan.targetDescription);
                                    KAV.KavSet kavReq = new KAV.KavSet();
                                    // Skipped when Alt was held or the connection's Protocol is 2.
                                    // A clock reporting DHCP enabled is closed and skipped, and it
                                    // lands in the skipped count.
                                    if (!skipDHCP && conn.connectionInfo.Protocol != 2)
                                    {
                                        kavReq.Set("ipv4.dhcp.enable");
                                        if (conn.Get(kavReq, CancellationToken.None).Result == KAV.ReqStatus.ENOERR && kavReq["ipv4.dhcp.enable"].Bool)
                                        {
                                            status.status(false, "Clock has a dynamic IPv4 address (DHCP)");
                                            status.update("Clock has a dynamic IPv4 address (DHCP)\nPlease set a static IP address.");
                                            status.logSkip();
                                            conn.Close(CancellationToken.None);
                                            continue;
                                        }
                                    }
                                    // Stored in the plan for this clock and kept for the next
                                    // clock's login dialog.
                                    username = plan.UserName = login.username;
                                    authPass = plan.AuthPass = login.authPass;
                                    privPass = plan.PrivPass = login.privPass;
                                    // A plan with no steps after a successful login is neither
                                    // upgraded nor an error, so it is reported as skipped.
                                    if (plan.Count > 0)
                                    {
                                        if (plan.execute(conn, login.username, status, fToken))
                                        {
                                            upgraded++;
                                        }
                                        else
                                        {
                                            // A failure caused by cancellation ends the run
                                            // without counting an error.
                                            if (token.IsCancellationRequested || fToken.IsCancellationRequested)
                                            {
                                                conn.Close(CancellationToken.None);
                                                break;
                                            }
                                            errors++;
                                        }
                                    }
                                } else if (loginResult == DialogResult.Cancel)
                                {
                                    // Cancelling the login closes the connection and skips only
                                    // this clock unless a cancel was also requested, in which case
                                    // the whole run stops.
                                    conn.Close(CancellationToken.None);
                                    if (!token.IsCancellationRequested && !fToken.IsCancellationRequested) continue;
                                    break;
                                }
                                else
                                {
                                    errors++;
                                }
                                conn.Close(fToken).Wait();
                                if (token.IsCancellationRequested || fToken.IsCancellationRequested) break;
                                // Compared by reference with the last target, so the one-second
                                // pause happens between clocks but not after the final one.
                                if (clockInfo != targets.Last())
                                {
                                    Thread.Sleep(1000);
                                }
                            }
                        }
                    }
                }, token).ContinueWith(x =>
                {
                    // Clocks that reached total but were neither upgraded nor failed. For example,
                    // total 5, errors 1 and upgraded 2 give "1 of 5 units failed to upgrade, 2
                    // skipped."
                    int skipped = total - errors - upgraded;
                    string skippedText = (skipped > 0) ? string.Format(", {0} skipped", skipped) : "";
                    if (errors > 0)
                    {
                        status.status(true, string.Format("{0} of {1} units failed to upgrade{2}.", errors, total, skippedText));
                    }
                    else
                    {
                        status.status(true, string.Format("{0} units upgraded successfully{1}", upgraded, skippedText));
                    }
                    // Both sources go back to null, which statusCancelRequested reads as the end
                    // of the run.
                    lock(this.cancelJob)
                    {
                        cancelJob = null;
                        forceCancel = null;
                    }
                    // The final summary stays visible for three seconds before the main form is
                    // re-enabled and a fresh discovery starts.
                    Thread.Sleep(3000);
                    if(!this.IsDisposed)
                        Invoke(new MethodInvoker(() => {
                        try
                        {
                            btnUpgrade.Enabled = true;
                            btnDiscover.Enabled = true;
                            discoHelper.btnDiscover_Click(null, null);
                        } catch(Exception) { /* don't worry if form already freed */ }
                    }));
                });
            }
        }

        /// <summary>
        /// Builds one display row per archive section, with a label chosen by section type and its
        /// version. Several types share a label, so rows such as "Loader" or "Net" may repeat.
        /// Types with no case add no row.
        /// </summary>
        private void update_available_firmware()
        {
            Archive.BeltaraArchive.Section sectionTCG = null;
            List<string> rows = new List<string>();
            foreach (Archive.BeltaraArchive.Section section in firmwareSet.sections)
            {
                switch (section.type)
                {
                    case Archive.BeltaraArchive.SectionProduct.GPS:
                        rows.Add(string.Format("GPS {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.TTM01_GPS:
                    case Archive.BeltaraArchive.SectionProduct.TTM01_GNSS_PTP:
                    case Archive.BeltaraArchive.SectionProduct.TTM01_GNSS_PTP_V2:
                        rows.Add(string.Format("Rx {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.TCG_LOADER:
                        rows.Add(string.Format("Loader {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.TCG_EEPROM:
                        rows.Add(string.Format("EEPROM {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.TCG_MINILDR:
                        rows.Add(string.Format("Loader {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.NS_ECHO_BEAR:
                        rows.Add(string.Format("Net {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.NS_V25NS_BLUE:
                        rows.Add(string.Format("Net {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.NS_PRP_PTP:
                        rows.Add(string.Format("TTM01-G/PTP {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.NS_OSC_AXIOM:
                        rows.Add(string.Format("Osc-Axiom {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.NETCORE:
                        rows.Add(string.Format("NetCore {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.PRPTP:
                        rows.Add(string.Format("PRPTP {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.TCG_MINILDR_BLACK:
                        rows.Add(string.Format("Loader {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.TCG_JUMPER:
                        rows.Add(string.Format("Loader {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.NS_V25NS_SILVER:
                        rows.Add(string.Format("Net {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.NS_MULTISYNC:
                        rows.Add(string.Format("Multisync {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.NS_ECHO_ORANGE:
                        rows.Add(string.Format("NTS02/03-E {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.TCG_TCGENT:
                        // TCG_TCGENT and TCG_TCGENT_V2 share sectionTCG, so a section matching the
                        // version of the last recorded one adds no second row. Only the most
                        // recent one is compared, not all earlier ones.
                        if(sectionTCG == null || sectionTCG.version != section.version)
                        {
                            rows.Add(string.Format("TCG {0}", section.version));
                            sectionTCG = section;
                        }
                        break;
                    case Archive.BeltaraArchive.SectionProduct.TCG_TCG:
                        rows.Add(string.Format("TCG {0}", section.version));
                        break;
                    case Archive.BeltaraArchive.SectionProduct.TCG_TCGENT_V2:
                        if (sectionTCG == null || sectionTCG.version != section.version)
                        {
                            rows.Add(string.Format("TCG {0}", section.version));
                            sectionTCG = section;
                        }
                        break;
                    case Archive.BeltaraArchive.SectionProduct.TESTER_AVR:
                    case Archive.BeltaraArchive.SectionProduct.TESTER_ARM:
                        // Only the first tester section, AVR or ARM, produces a row.
                        if(rows.Count(x => x.Contains("Tester")) == 0) rows.Add(string.Format("Tester {0}", section.version));
                        break;
                }
            }
            lbFirmware.Items.Clear();
            lbFirmware.Items.AddRange(rows.ToArray());
        }

        /// <summary>
        /// Reads the last 128 bytes of the executable looking for a trailer of the form marker,
        /// then "length,tag", then ']'. If the tag matches, it opens the archive that ends right
        /// where the marker starts. With no sections afterwards, it falls back to the file picker.
        /// </summary>
        private void check_for_attached_firmware()
        {
            string path = Assembly.GetEntryAssembly().Location;
            FileInfo info = new FileInfo(path);
            FileStream fs = File.OpenRead(path);
            byte[] buffer = new byte[1024];
            bool found = false;
            if (info.Length > 128)
            {
                byte[] marker = { (byte)'t', (byte)'e', (byte)'k', (byte)'r', (byte)'o', (byte)'n', (byte)'[' };
                fs.Seek(info.Length - 128, SeekOrigin.Begin);
                fs.Read(buffer, 0, 128);
                // Without a closing ']' in the final byte there is no trailer to parse.
                if(buffer[127] == ']')
                {
                    int pos = 128;
                    // Walks back from the end of the buffer while bytes are printable ASCII (32 to
                    // 126). It stops at the first position where marker.Compare reports a match,
                    // or at the first non-printable byte.
                    while(((--pos > 0) && (buffer[pos] > 31) && (buffer[pos] < 127)) && !(found = marker.Compare(buffer, pos)))
                    {
                    }
                    if (found)
                    {
                        string tag = "";
                        uint length = 0;
                        // File offset of the marker. For example, with the marker at buffer index
                        // 110 in a file of length L, markerOffset is L - 18.
                        uint markerOffset = (uint)(info.Length - (128 - pos));
                        // Skips the seven marker bytes. The text read next ends before the ']' at
                        // index 127.
                        pos += 7;
                        string[] parts = System.Text.Encoding.UTF8.GetString(buffer, pos, 127 - pos).Split(',');
                        if (parts.Length > 1) tag = parts[1];
                        // A length that is missing or not a number becomes 0, and the trailer is
                        // then ignored.
                        try { length = Convert.ToUInt32(parts[0]); } catch (Exception) { length = 0; }
                        if (length > 0 && tag == "beltara")
                        {
                            // The archive occupies the length bytes immediately before the marker.
                            fs.Seek(markerOffset - length, SeekOrigin.Begin);
                            firmwareSet.Open(fs);
                            update_available_firmware();
                        }
                    }
                }
            }
            fs.Close();
            if(firmwareSet.sections.Count == 0)
            {
                // A null sender tells btnLoad_Click to close the form if the user cancels, since
                // there is no firmware to work with.
                btnLoad_Click(null, null);
            } else
            {
                // Firmware built into the executable cannot be replaced from the UI.
                btnLoad.Visible = false;
            }
        }

        /// <summary>
        /// Called by the Load button and, with a null sender, at startup when no firmware is built
        /// in. Only the startup call closes the form on Cancel.
        /// </summary>
        private void btnLoad_Click(object sender, EventArgs e)
        {
            OpenFileDialog open = new OpenFileDialog();
            open.Filter = "Upgrade Files|*.beltara";
            DialogResult res = open.ShowDialog();
            if(res == DialogResult.OK)
            {
                // The list box is refreshed only when Open reports success.
                using (Stream stream = open.OpenFile())
                    if (firmwareSet.Open(stream)) update_available_firmware();
            } else if((res == DialogResult.Cancel) && (sender == null))
            {
                Close();
            }
        }

        /// <summary>
        /// Only writes diagnostics to the console. The last row of the list is never read here.
        /// </summary>
        private void update_selected_clock_info(object sender, EventArgs e)
        {
            Comms.ClockConnectionInfo conn = null;
            int selected = -1;
            if (lvClocks.SelectedIndices.Count > 0)
            {
                selected = lvClocks.SelectedIndices[0];
                if (selected < lvClocks.Items.Count - 1) conn = (Comms.ClockConnectionInfo)(lvClocks.Items[selected].Tag);
            }
            if (conn != null)
            {
                Comms.ClockConnectionInfo.NewVersionBreakdown targetVersion = new Comms.ClockConnectionInfo.NewVersionBreakdown(conn.Model);
                Console.WriteLine("model={0} version={1:X8}", conn.Model, targetVersion.netVersion);
            }
            else
            {
                Console.WriteLine("no clock selected");
            }
        }

        private void AddClock_Click(object sender, EventArgs e)
        {
            CommonForms.frmIPEntry ipPrompt = new CommonForms.frmIPEntry("IP address entry", "Enter New IP Address");
            if (ipPrompt.ShowDialog() == DialogResult.OK)
            {
                if (ipPrompt.Address != null)
                {
                    // Passes the address as text, and the helper adds the clock to the list.
                    discoHelper.ManualAdd(ipPrompt.Address.ToString());
                }
            }
        }

        /// <summary>
        /// Branding is applied once the form is visible. The firmware check comes last so that any
        /// file dialog it opens appears over the shown main window.
        /// </summary>
        private void UniversalUpgrader_Shown(object sender, EventArgs e)
        {
            btnLoad.BackColor = ApplicationBranding.Branding.ColorBrand;
            btnDiscover.BackColor = ApplicationBranding.Branding.ColorBrand;
            btnUpgrade.BackColor = ApplicationBranding.Branding.ColorBrand;
            btnQuit.BackColor = ApplicationBranding.Branding.ColorBrand;
            pictMainLogo.Image = ApplicationBranding.Branding.Logo;
            Icon = ApplicationBranding.Branding.WindowIcon;
            discoHelper.lvClocks_Resize(sender, e);
            check_for_attached_firmware();
        }
    }
}
