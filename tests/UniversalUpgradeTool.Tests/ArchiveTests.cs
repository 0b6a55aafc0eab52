/*
 * Tests how archives load into the main window's firmware list, that a failed Open leaves the
 * earlier sections in place, and how firmware appended to the exe is picked up. It also tests
 * which sends UpgradePlan.develop plans for a clock. Archives are built in memory by
 * Archives.Make, and forms are driven on the shared Ui thread. The attached-firmware tests run a
 * copy of the exe in its own AppDomain, where a Probe inspects its window and closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using UniversalUpgradeTool.Archive;
using Xunit;
using static UniversalUpgradeTool.Tests.Archives;
using static UniversalUpgradeTool.Tests.Ui;

namespace UniversalUpgradeTool.Tests
{
    public class ArchiveTests
    {
        [Fact]
        public void LoadListsOneRowPerFirmwareKind()
        {
            // The expected rows show products 13 and 14 at the same version as one TCG row and 14
            // at 3.3 as a second. Section 26 at 5.1 and product 99 are expected to give no row.
            byte[] archive = Make(S(10, "1.1"), S(13, "3.2"), S(14, "3.2"), S(14, "3.3"), S(25, "5.0"), S(26, "5.1"), S(8, "2.0"), S(99, "0"));
            string[] rows = Run(() =>
            {
                var form = new UniversalUpgrader();
                // Reflection reaches the private firmwareSet, so the archive is loaded straight
                // from memory with no file dialog. Open must succeed before the list is rebuilt.
                Assert.True(((BeltaraArchive)Field(form, "firmwareSet")).Open(new MemoryStream(archive)));
                Call(form, "update_available_firmware");
                return Find<ListBox>(form, "lbFirmware").Items.Cast<string>().ToArray();
            });
            Assert.Equal(new[] { "GPS 1.1", "TCG 3.2", "TCG 3.3", "Tester 5.0", "Loader 2.0" }, rows);
        }

        [Fact]
        public void OpenRejectsBadArchiveAndKeepsSections()
        {
            var archive = Archives.Open(S(12, "1.0"));
            byte[] cut = Make(S(12, "2.0"));
            // An archive cut one byte short and plain text must both fail. Section 12 must still
            // read 1.0 afterwards, so a failed Open keeps the sections it had.
            Assert.False(archive.Open(new MemoryStream(cut.Take(cut.Length - 1).ToArray())));
            Assert.False(archive.Open(new MemoryStream(Encoding.ASCII.GetBytes("NOTANARCHIVE"))));
            Assert.Equal("1.0", archive.Get(12).version);
            Assert.Null(archive.Get(11));
        }

        /// <summary>Runs the exe copy with the trailer in its own domain, as Program starts it.</summary>
        static string RunAttached(string trailer)
        {
            // Each run gets a fresh GUID-named folder, so the appended exe never alters the test's
            // own build output or another run's copy.
            string dir = Path.Combine(Path.GetTempPath(), "attached-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string f in Directory.GetFiles(bin)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            string exe = Path.Combine(dir, "UniversalUpgradeTool.exe");
            byte[] archive = Make(S(12, "2.0"), S(8, "1.5"));
            // The archive goes on the end of the exe, followed by the trailer with {0} replaced by
            // the archive's byte length.
            using (var fs = new FileStream(exe, FileMode.Append))
            {
                fs.Write(archive, 0, archive.Length);
                byte[] t = Encoding.ASCII.GetBytes(string.Format(trailer, archive.Length));
                fs.Write(t, 0, t.Length);
            }
            // ApplicationBase and ConfigurationFile point at the copy, so the new domain loads its
            // assemblies and config from there.
            AppDomain domain = AppDomain.CreateDomain("attached", null, new AppDomainSetup { ApplicationBase = dir, ConfigurationFile = exe + ".config" });
            // ExecuteAssembly blocks for the whole message loop, so it gets its own thread, which
            // WinForms needs to be STA.
            Thread main = new Thread(() => domain.ExecuteAssembly(exe));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            // Probe derives from MarshalByRefObject, so Look runs inside the new domain and sees
            // that domain's Application.OpenForms.
            var probe = (Probe)domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName);
            string seen = probe.Look();
            // Look closes a window, which lets Main return. The Join is capped at 10 s before the
            // domain is unloaded.
            main.Join(10000);
            AppDomain.Unload(domain);
            return seen;
        }

        [Fact]
        public void AttachedFirmwareIsLoadedAndHidesLoad()
        {
            Assert.Equal("load hidden: NTS02/03-E 2.0, Loader 1.5", RunAttached("tekron[{0},beltara]"));
        }

        [Theory]
        [InlineData("tekron[{0},other]")]
        [InlineData("tekron[x,beltara]")]
        public void BadTrailerIsIgnoredAndAsksForFile(string trailer)
        {
            // A wrong tag or a length that is not a number must leave the Load button visible with
            // an empty list, and some other form must open.
            Assert.Equal("file dialog: ", RunAttached(trailer));
        }

        [Fact]
        public void DevelopPicksSectionsByNumber()
        {
            // Section index 4 (product 12 at 3.0) is disabled, and product 11 gives no send. Each
            // expected file's size matches its section, and the reboot has no payload.
            // totalDataSize is 100+50+20+30 = 200.
            var archive = Archives.Open(S(12, "2.0"), S(6, "2.0", 50), S(8, "1.1", 20), S(11, "9.0"), S(12, "3.0"), S(9, "a2.0", 30));
            archive.sections[4].enabled = false;
            var plan = new UpgradePlan(null);
            var info = new Comms.ClockConnectionInfo { Protocol = 16, Name = "c", ModuleSerial = "S1", Model = "NTS02E net=1.0 ldr=1.0 gps=a1.0" };
            Assert.True(plan.develop(info, archive));
            Assert.Equal(new[] { "SEND_FILE spi_scratch 100", "SEND_FILE rcm_upgrade 50", "SEND_FILE loader_upgrade 20", "REBOOT  0", "SEND_FILE gps_upgrade 30" },
                plan.Select(x => string.Format("{0} {1} {2}", x.action, x.filename, x.payload?.Length ?? 0)));
            Assert.Equal("NTS02E (c/S1)", plan.targetDescription);
            Assert.Equal(200, plan.totalDataSize);
            // Assert.Same requires the plan to hold the archive's own array.
            Assert.Same(archive.Get(12).data, plan[0].payload);
        }
    }

    /// <summary>Looks at the main window from inside the domain that runs the exe copy.</summary>
    public class Probe : MarshalByRefObject
    {
        public string Look()
        {
            // The probe polls up to 200 times, 100 ms apart, which is about 20 s. A null from the
            // window's thread means neither state has been reached yet.
            for (int i = 0; i < 200; i++, Thread.Sleep(100))
            {
                Form main = Application.OpenForms.OfType<UniversalUpgrader>().FirstOrDefault();
                if (main == null || !main.IsHandleCreated) continue;
                // The controls are read through Invoke because they belong to the exe's UI thread.
                string seen = (string)main.Invoke(new Func<string>(() =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != main);
                    bool hidden = !Find<Button>(main, "btnLoad").Visible;
                    if (!hidden && dialog == null) return null;
                    string rows = string.Join(", ", Find<ListBox>(main, "lbFirmware").Items.Cast<string>());
                    (dialog ?? main).Close();
                    return (hidden ? "load hidden: " : "file dialog: ") + rows;
                }));
                if (seen != null) return seen;
            }
            return "not shown";
        }
    }
}
