/*
 * End-to-end tests that drive the main upgrade window against simulated clocks, from discovery or
 * manual entry through login, the per-clock plan, the status window and its final summary.
 * Upgrader builds the window with a fixed firmware archive loaded and, when given a serial, waits
 * until discovery lists that clock and ticks it. Each test then clicks Upgrade, answers the
 * dialogs that appear through OnDialog, and reads the outcome from Summary and from the files the
 * simulator stored. Simulators are numbered uniquely per test and stopped in finally blocks so
 * that a failure does not leave one running.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ClockSim;
using CommonForms;
using UniversalUpgradeTool.Archive;
using Xunit;
using static UniversalUpgradeTool.Tests.Archives;
using static UniversalUpgradeTool.Tests.Ui;

namespace UniversalUpgradeTool.Tests
{
    public class UpgradeTests
    {
        /// <summary>
        /// The archive holds entries 12 and 8, so a clock reporting net=1.0 ldr=1.0 gets two files
        /// and one reporting 9.0 gets none.
        /// </summary>
        static readonly byte[] firmware = Make(S(12, "2.0"), S(8, "1.1", 20));

        /// <summary>The main window with the firmware loaded and the clock listed and checked.</summary>
        static UniversalUpgrader Upgrader(string serial)
        {
            UniversalUpgrader form = Run(() =>
            {
                var f = new UniversalUpgrader();
                // Reading Handle creates the window handles of the form and of the clock list
                // before the archive is loaded and discovery starts.
                IntPtr handle = f.Handle;
                handle = Find<ListView>(f, "lvClocks").Handle;
                ((BeltaraArchive)Field(f, "firmwareSet")).Open(new MemoryStream(firmware));
                if (serial != null) ((Comms.DiscoveryHelper)Field(f, "discoHelper")).btnDiscover_Click(null, null);
                return f;
            });
            // Without a serial no discovery is run, and the form is returned with an empty list.
            if (serial == null) return form;
            ListView list = Run(() => Find<ListView>(form, "lvClocks"));
            Check(WaitFor(() => list.Items.Cast<ListViewItem>().Any(x => x.Text.Contains(serial))), serial + " not discovered");
            Run(() => list.Items.Cast<ListViewItem>().First(x => x.Text.Contains(serial)).Checked = true);
            return form;
        }

        /// <summary>
        /// Queues answers for the next login dialog; the default auth password "a" is the one the
        /// simulators accept, so any other value is rejected.
        /// </summary>
        static void Login(string auth = "a")
        {
            OnDialog<frmLogin>(f =>
            {
                Find<TextBox>(f, "txtUsername").Text = "admin";
                Find<TextBox>(f, "txtAuthPass").Text = auth;
                Find<TextBox>(f, "txtPrivPass").Text = "p";
                Find<Button>(f, "btnOK").PerformClick();
            });
        }

        /// <summary>The run's summary once its status window offers OK; the window is then closed.</summary>
        static string Summary()
        {
            string text = null;
            // A finished run is recognised by its Cancel button having turned into OK; the wait is
            // allowed up to 60000 ms because runs include reboots.
            Check(WaitFor(() => Application.OpenForms.OfType<frmUpgradeStatus>().Any(f => Find<Button>(f, "btnCancel").Text == "OK"), 60000), "run did not finish");
            Run(() =>
            {
                var status = Application.OpenForms.OfType<frmUpgradeStatus>().First(f => Find<Button>(f, "btnCancel").Text == "OK");
                text = Find<Label>(status, "lblStatus").Text;
                status.Close();
            });
            return text;
        }

        static string[] Files(SimClock sim)
        {
            // Returns the sorted names of the files the simulator stored, or an empty array if it
            // never created its folder.
            return Directory.Exists(sim.Folder) ? Directory.GetFiles(sim.Folder).Select(Path.GetFileName).OrderBy(x => x).ToArray() : new string[0];
        }

        [Fact]
        public void UpgradeSendsFilesRebootsAndLogsInAgain()
        {
            var sim = Sims.Start(11, "NTS02E net=1.0 ldr=1.0");
            try
            {
                var form = Upgrader("S11");
                // The click is posted so that this thread can go on to answer the login dialog it
                // opens.
                Post(() => Call(form, "btnUpgrade_Click", null, EventArgs.Empty));
                Login("wrong");
                // After a wrong password the login dialog shows a message, and the next Login call
                // answers that same retry.
                Check(WaitFor(() => Application.OpenForms.OfType<frmLogin>().Any(f => Find<Label>(f, "lblMessage").Text != "")), "wrong password accepted");
                Login();
                Assert.Equal("1 units upgraded successfully", Summary());
                Assert.Equal(new[] { "loader_upgrade", "spi_scratch" }, Files(sim));
                // The stored spi_scratch must match byte for byte the data of archive entry 12.
                Assert.Equal(File.ReadAllBytes(Path.Combine(sim.Folder, "spi_scratch")), Archives.Open(S(12, "2.0")).Get(12).data);
            }
            finally { sim.Stop(); }
        }

        [Fact]
        public void ClockAnnouncedToListenerIsUpgraded()
        {
            var form = Upgrader(null);
            Post(() => Call(form, "btnUpgrade_Click", null, EventArgs.Empty));
            // The listener dialog is left open as is, and the short sleep gives it time to start
            // before the simulator announces itself.
            OnDialog<UpgradeListener>(f => { });
            Thread.Sleep(500);
            var sim = Sims.Start(12, "NTS02E net=1.0 ldr=1.0");
            try
            {
                Login();
                Assert.Equal("1 units upgraded successfully", Summary());
                Assert.Equal(new[] { "loader_upgrade", "spi_scratch" }, Files(sim));
            }
            finally { sim.Stop(); }
        }

        [Fact]
        public void DhcpClockIsSkipped()
        {
            var sim = Sims.Start(13, "NTS02E net=1.0 ldr=1.0", "dhcp=1");
            try
            {
                var form = Upgrader("S13");
                Post(() => Call(form, "btnUpgrade_Click", null, EventArgs.Empty));
                Login();
                // The DHCP clock counts as skipped, and no files reach it.
                Assert.Equal("0 units upgraded successfully, 1 skipped", Summary());
                Assert.Empty(Files(sim));
            }
            finally { sim.Stop(); }
        }

        [Fact]
        public void ClockWithNothingNewerIsSkippedWithoutLogin()
        {
            var sim = Sims.Start(14, "NTS02E net=9.0 ldr=9.0");
            try
            {
                var form = Upgrader("S14");
                Post(() => Call(form, "btnUpgrade_Click", null, EventArgs.Empty));
                Assert.Equal("0 units upgraded successfully, 1 skipped", Summary());
                // With nothing newer to send, the run ends before any login is requested.
                Assert.False(Run(() => Application.OpenForms.OfType<frmLogin>().Any()));
            }
            finally { sim.Stop(); }
        }

        [Fact]
        public void CancelThenForceDuringRebootStopsTheRun()
        {
            var sim = Sims.Start(15, "NTS02E net=1.0 ldr=1.0");
            try
            {
                var form = Upgrader("S15");
                Post(() => Call(form, "btnUpgrade_Click", null, EventArgs.Empty));
                Login();
                var status = Run(() => Application.OpenForms.OfType<frmUpgradeStatus>().Last());
                Check(WaitFor(() => Find<Label>(status, "lblSection").Text == "Reboot"), "no reboot");
                ListView list = Run(() => Find<ListView>(form, "lvClocks"));
                // Double-clicking the listed clock mid-run must not open a second status window,
                // which the following Assert.Same checks.
                Run(() => { list.Items[0].Selected = true; ((Comms.DiscoveryHelper)Field(form, "discoHelper")).lvClocks_DoubleClick(list, EventArgs.Empty); });
                Assert.Same(status, Run(() => Application.OpenForms.OfType<frmUpgradeStatus>().Last()));
                Button cancel = Run(() => Find<Button>(status, "btnCancel"));
                Run(() => cancel.PerformClick());
                // The first click turns Cancel into Force instead of stopping the run at once.
                Assert.Equal("Force", Run(() => cancel.Text));
                bool disabled = false;
                // The flag is set only when the button itself is disabled while its parent stays
                // enabled, not when the whole window is.
                Run(() => cancel.EnabledChanged += (s, e) => disabled |= !cancel.Enabled && cancel.Parent.Enabled);
                // Force opens a confirmation dialog, so the click is posted and the dialog is
                // answered with Yes.
                Post(() => cancel.PerformClick());
                OnDialog<frmSimpleMessage>(f => Find<Button>(f, "btnYes").PerformClick());
                Check(WaitFor(() => disabled), "button not disabled after the abort");
                Assert.Equal("0 units upgraded successfully, 1 skipped", Summary());
                // An aborted run does not come back to ask for a login after the reboot.
                Assert.False(Run(() => Application.OpenForms.OfType<frmLogin>().Any()));
            }
            finally { sim.Stop(); }
        }

        [Fact]
        public void AddClockByAddressListsItAndSelectionPrintsModel()
        {
            var sim = Sims.Start(16, "MULTISYNC net=2.1");
            var output = new StringWriter();
            TextWriter console = Console.Out;
            try
            {
                var form = Upgrader(null);
                ListView list = Run(() => Find<ListView>(form, "lvClocks"));
                // Two addresses are entered in turn, one malformed and one pointing at simulator
                // 16.
                foreach (string address in new[] { "not an address", "127.0.0.16" })
                {
                    Post(() => Call(form, "AddClock_Click", null, EventArgs.Empty));
                    OnDialog<frmIPEntry>(f => { Find<TextBox>(f, "txtAddress").Text = address; Find<Button>(f, "btnOK").PerformClick(); });
                }
                Check(WaitFor(() => list.Items.Count == 2), "clock not added");
                Assert.Equal("clock16 (S16)", Run(() => list.Items[0].Text));
                // Output is captured from here on, so the check looks only at what selecting the
                // item prints; on timeout the captured text becomes the failure message.
                Console.SetOut(output);
                Run(() => list.Items[0].Selected = true);
                Check(WaitFor(() => output.ToString().Contains("model=MULTISYNC net=2.1 version=02010000")), output.ToString());
            }
            finally { Console.SetOut(console); sim.Stop(); }
        }
    }
}
