/*
 * Tests that check how UpgradePlan turns a clock's reported model and versions, plus a firmware
 * archive, into an ordered list of upgrade steps, and how a planned run behaves when the simulated
 * clock refuses a file. Most tests build plans with no clock attached and compare them as text via
 * Steps. Retries instead runs a full discover, login, develop and execute sequence against a
 * simulator, and counts the retry lines written to the console.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Comms;
using Xunit;
using static UniversalUpgradeTool.Tests.Archives;
using static UniversalUpgradeTool.Tests.Ui;

namespace UniversalUpgradeTool.Tests
{
    public class PlanTests
    {
        /// <summary>
        /// Renders each step as "action filename payloadLength", using 0 for a null payload, so an
        /// empty filename yields two spaces, as in "REBOOT  0".
        /// </summary>
        static string[] Steps(UpgradePlan plan)
        {
            return plan.Select(x => string.Format("{0} {1} {2}", x.action, x.filename, x.payload?.Length ?? 0)).ToArray();
        }

        [Fact]
        public void RcmTakesTesterAloneOrMainlineAndLoader()
        {
            var info = new ClockConnectionInfo { Protocol = 128, Model = "RCM net=1.0 ldr=1.0" };
            // One plan is reused for all three develop calls; each Steps check shows only the
            // steps from the latest call, not an accumulation.
            var plan = new UpgradePlan(null);
            Assert.True(plan.develop(info, Archives.Open(S(26, "2.0", 10), S(25, "2.0", 20), S(24, "2.0", 30))));
            Assert.Equal(new[] { "SEND_FILE full 10", "REBOOT  0" }, Steps(plan));
            // Only the version of entry 26 differs from the first call, yet the plan switches from
            // the single "full" file to mainline plus loader.
            Assert.True(plan.develop(info, Archives.Open(S(26, "1.0", 10), S(25, "2.0", 20), S(24, "2.0", 30))));
            Assert.Equal(new[] { "SEND_FILE mainline 20", "SEND_FILE loader 30", "REBOOT  0" }, Steps(plan));
            // develop returns false here and builds no usable plan for this archive.
            Assert.False(plan.develop(info, Archives.Open(S(25, "1.0", 20), S(12, "9.0"))));
        }

        [Fact]
        public void TcgStagesNetAndLoaderThenClock()
        {
            var info = new ClockConnectionInfo { Protocol = 16, Model = "TCG500_MPH net=3.20 ldr=1.0 host=1.0" };
            var plan = new UpgradePlan(null);
            var archive = Archives.Open(S(6, "3.30", 50), S(8, "2.0", 20), S(7, "2.0", 30), S(12, "9.0"));
            Assert.True(plan.develop(info, archive));
            // Step order matters: net and loader are each sent and tried, with a pause and a
            // reboot in between, and only then is the clock file sent and a final reboot issued.
            Assert.Equal(new[] { "SEND_FILE spi_scratch 50", "TRY_FILE rcm_upgrade 50", "PAUSE 3000 0", "SEND_FILE loader_upgrade 20",
                "TRY_FILE rcm_loader_upgrade 20", "REBOOT 10 0", "SEND_FILE tcg_upgrade 30", "REBOOT  0" }, Steps(plan));
            Assert.Equal("Net v3.30, Loader v2.0, Clock v2.0", plan.newVersions);
            // The clock already reports the versions the archive holds, so develop declines; the
            // extra true argument on the next line makes it plan anyway.
            Assert.False(plan.develop(new ClockConnectionInfo { Protocol = 16, Model = "TCG500 net=3.30 ldr=2.0 host=2.0" }, archive));
            Assert.True(plan.develop(new ClockConnectionInfo { Protocol = 16, Model = "TCG500 net=3.30 ldr=2.0 host=2.0" }, archive, true));
        }

        /// <summary>Runs a plan whose one file the clock refuses; returns the "retry file" lines.</summary>
        static int Retries(int n, int protocol, int product)
        {
            // The simulator numbered n is reached at 127.0.0.n below, so each caller uses a
            // distinct n to keep simulators apart.
            var sim = Sims.Start(n, "NTS02E net=1.0", "protocol=" + protocol, "refuse=spi_scratch,full");
            var output = new StringWriter();
            TextWriter console = Console.Out;
            try
            {
                ClockConnectionInfo info = null;
                // The callback stores each found clock and returns true once one is non-null.
                new ClockDiscovery().FindClocks(255, "127.0.0." + n, 3000, 0, x => (info = x) != null, CancellationToken.None).Wait();
                ClockConnection conn = new ClockDiscovery().GetClockConnection(info);
                conn.Login("admin", "a", "p", CancellationToken.None).Wait();
                var plan = new UpgradePlan(null);
                plan.develop(info, Archives.Open(S(product, "2.0")));
                var status = Run(() => { var f = new frmUpgradeStatus(1); f.Show(); return f; });
                // Console output is captured only from here on, so the count covers lines written
                // by execute.
                Console.SetOut(output);
                Assert.False(plan.execute(conn, "admin", status, CancellationToken.None));
                Assert.Equal("Upgrade failed.", Run(() => Find<System.Windows.Forms.Label>(status, "lblStatus").Text));
                Run(() => status.Close());
                return output.ToString().Split('\n').Count(x => x.StartsWith("retry file"));
            }
            finally { Console.SetOut(console); sim.Stop(); }
        }

        [Fact]
        public void RefusedFileIsTriedThreeTimesButOnceOnRcm()
        {
            // Two "retry file" lines mean three attempts in all on the protocol 16 clock; the
            // protocol 128 clock gets no retry.
            Assert.Equal(2, Retries(21, 16, 12));
            Assert.Equal(0, Retries(22, 128, 26));
        }
    }
}
