/*
 * Runs ClockDiscovery and clock connections against in-process SimClocks on 127.0.0.x, each
 * stopped in finally so that its ports are freed for the next test. It covers discovery of several
 * clocks, login and GET, file upload with progress, finding a clock again after a reboot, and how
 * model strings break down into packed version numbers.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Comms;
using KAV;
using Xunit;

namespace UniversalUpgradeTool.Tests
{
    public class CommsTests
    {
        static ClockConnectionInfo Find(string serial)
        {
            ClockConnectionInfo found = null;
            // The callback keeps a clock whose serial matches and returns true once one has been
            // seen. found stays null if none matched.
            new ClockDiscovery().FindClocks(255, null, 3000, 0, x => { if (x.ModuleSerial == serial) found = x; return found != null; }, CancellationToken.None).Wait();
            return found;
        }

        [Fact]
        public void DiscoveryFindsBothClocks()
        {
            var a = Sims.Start(2, "NTS02E net=1.0");
            var b = Sims.Start(3, "MULTISYNC net=1.0");
            try
            {
                var seen = new HashSet<string>();
                // The set ignores repeated replies, so the callback returns true only after two
                // distinct clocks are seen.
                new ClockDiscovery().FindClocks(255, null, 3000, 0, x => { seen.Add(x.ModuleSerial + " " + x.RemoteAddress + " " + x.Model); return seen.Count >= 2; }, CancellationToken.None).Wait();
                Assert.Contains("S2 127.0.0.2 NTS02E net=1.0", seen);
                Assert.Contains("S3 127.0.0.3 MULTISYNC net=1.0", seen);
            }
            finally { a.Stop(); b.Stop(); }
        }

        [Fact]
        public void LoginRefusesWrongPasswordAndGetsDhcp()
        {
            // The extra "dhcp=1" makes the simulated clock hold 1 for ipv4.dhcp.enable. Its GET
            // answers ERR until a login succeeds.
            var sim = Sims.Start(4, "NTS02E net=1.0", "dhcp=1");
            try
            {
                var conn = new ClockDiscovery().GetClockConnection(Find("S4"));
                // A wrong auth gets ERR from the simulated clock. The same connection must still
                // accept the correct login afterwards.
                Assert.Equal(Result.FAILED, conn.Login("admin", "wrong", "p", CancellationToken.None).Result);
                var kav = new KavSet();
                kav.Set("ipv4.dhcp.enable");
                Assert.NotEqual(ReqStatus.ENOERR, conn.Get(kav, CancellationToken.None).Result);
                Assert.Equal(Result.SUCCESS, conn.Login("admin", "a", "p", CancellationToken.None).Result);
                Assert.Equal(ReqStatus.ENOERR, conn.Get(kav, CancellationToken.None).Result);
                Assert.True(kav["ipv4.dhcp.enable"].Bool);
                conn.Close(CancellationToken.None).Wait();
            }
            finally { sim.Stop(); }
        }

        [Fact]
        public void PutFileStoresBytesAndReportsProgress()
        {
            var sim = Sims.Start(5, "NTS02E net=1.0");
            try
            {
                var conn = new ClockDiscovery().GetClockConnection(Find("S5"));
                conn.Login("admin", "a", "p", CancellationToken.None).Wait();
                // A fixed seed gives the same 100000 bytes on every run. The last progress report
                // must equal the full length, and the stored file must match byte for byte.
                byte[] data = new byte[100000];
                new System.Random(1).NextBytes(data);
                int last = 0;
                Assert.Equal(Result.SUCCESS, conn.PutFile("spi_scratch", data, (done, total) => last = done, CancellationToken.None).Result);
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(sim.Folder, "spi_scratch")));
                Assert.Equal(data.Length, last);
            }
            finally { sim.Stop(); }
        }

        [Fact]
        public void RebootedClockIsFoundAgain()
        {
            var sim = Sims.Start(6, "NTS02E net=1.0");
            try
            {
                var info = Find("S6");
                var conn = new ClockDiscovery().GetClockConnection(info);
                conn.Login("admin", "a", "p", CancellationToken.None).Wait();
                // The simulated clock goes down about 200 ms after replying and comes back after
                // the 1 s reboot setting from Sims. At 500 ms a 300 ms ping must therefore fail,
                // and AwaitSerialPort must then see the clock back within 5 s.
                Assert.Equal(Result.SUCCESS, conn.Reboot(RebootLevel.COLD, CancellationToken.None).Result);
                Thread.Sleep(500);
                Assert.Null(new ClockDiscovery().Ping(info, 300, CancellationToken.None).Result);
                Assert.True(ClockDiscovery.AwaitSerialPort("127.0.0.6", 5000, CancellationToken.None).Result);
                Assert.NotNull(new ClockDiscovery().Ping(info, 2000, CancellationToken.None).Result);
            }
            finally { sim.Stop(); }
        }

        [Fact]
        public void ModelBreaksDownIntoOneBytePerVersionPart()
        {
            Assert.Equal(35717120u, ClockConnectionInfo.NewVersionBreakdown.version_to_uint32("2.33.0.0"));
            Assert.Equal(0x61010200u, ClockConnectionInfo.NewVersionBreakdown.version_to_uint32("a1.2"));
            var v = new ClockConnectionInfo.NewVersionBreakdown("TCG500 sub=1 net=3.1 ldr=1.2 host=4.0 gps=b2.0 osc=1.1 fpga=7");
            Assert.Equal(ClockConnectionInfo.ModelType.TCG500, v.device);
            Assert.Equal(1, (int)v.subDevice);
            Assert.Equal(0x03010000u, v.netVersion);
            Assert.Equal(0x01020000u, v.loaderVersion);
            Assert.Equal("4.0", v.hostVerString);
            Assert.Equal('b', (char)(v.gpsVersion >> 24));
            // A single part such as fpga=7 fills only the top byte, giving 0x07000000.
            Assert.Equal(0x07000000u, v.fpgaVersion);
            Assert.Equal(ClockConnectionInfo.ModelType.UNKNOWN, new ClockConnectionInfo.NewVersionBreakdown("XYZ").device);
        }
    }
}
