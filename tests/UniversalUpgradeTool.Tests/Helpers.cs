/*
 * Test helpers: one STA thread runs the forms' message loop, simulated clocks run in-process on
 * 127.0.0.x, and archives are written in the tool's format.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ClockSim;
using UniversalUpgradeTool.Archive;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace UniversalUpgradeTool.Tests
{
    static class Ui
    {
        static Control invoker;

        /// <summary>
        /// The event makes the constructor wait until the control's handle exists, which Invoke
        /// needs. Application.Run with no form keeps the loop running for the life of the process.
        /// </summary>
        static Ui()
        {
            ManualResetEvent ready = new ManualResetEvent(false);
            Control c = null;
            Thread thread = new Thread(() =>
            {
                c = new Control();
                c.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            invoker = c;
        }

        /// <summary>
        /// Invoke runs f on the UI thread and waits for it. An exception thrown there is rethrown
        /// to the caller.
        /// </summary>
        public static T Run<T>(Func<T> f)
        {
            return (T)invoker.Invoke(f);
        }

        public static void Run(Action a)
        {
            invoker.Invoke(a);
        }

        /// <summary>Runs a on the UI thread without waiting, for code that opens a modal dialog.</summary>
        public static void Post(Action a)
        {
            // BeginInvoke returns at once, so a ShowDialog inside a does not block the test
            // thread, which can then act on the dialog.
            invoker.BeginInvoke(a);
        }

        /// <summary>Waits until condition holds on the UI thread.</summary>
        public static bool WaitFor(Func<bool> condition, int ms = 20000)
        {
            // The condition is checked on the UI thread every 100 ms, 20 s by default, and false
            // is returned once the time runs out.
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < end)
            {
                if (Run(condition)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>Acts on the first open dialog of type T, waiting for it to open.</summary>
        public static void OnDialog<T>(Action<T> act) where T : Form
        {
            // If no visible form of type T appears in time, the test fails with the type's name.
            Check(WaitFor(() => Application.OpenForms.OfType<T>().Any(f => f.Visible)), typeof(T).Name + " not shown");
            Run(() => act(Application.OpenForms.OfType<T>().First()));
        }

        public static void Check(bool ok, string message)
        {
            if (!ok) throw new Exception(message);
        }

        public static TC Find<TC>(Control form, string name) where TC : Control
        {
            // The search includes nested controls. Indexing [0] throws when no control has the
            // name.
            return (TC)form.Controls.Find(name, true)[0];
        }

        public static object Field(object o, string name)
        {
            // A field that is not found gives null from GetField, so GetValue then throws.
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);
        }

        public static object Call(object o, string name, params object[] args)
        {
            // Only non-public instance methods are found.
            return o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }
    }

    static class Sims
    {
        /// <summary>
        /// The broadcast address for the simulated clocks comes from the test config's
        /// DiscoveryAddress setting.
        /// </summary>
        public static string Broadcast { get { return ConfigurationManager.AppSettings["DiscoveryAddress"]; } }

        public static SimClock Start(int n, string model, params string[] extra)
        {
            // The credentials admin, a and p match the logins in the tests. The reboot takes 1 s,
            // and each clock stores uploads in its own new folder.
            Dictionary<string, string> settings = new Dictionary<string, string>
            {
                { "address", "127.0.0." + n }, { "serial", "S" + n }, { "name", "clock" + n }, { "model", model },
                { "protocol", "16" }, { "user", "admin" }, { "auth", "a" }, { "priv", "p" }, { "reboot", "1" },
                { "broadcast", Broadcast }, { "folder", Path.Combine(Path.GetTempPath(), "simclock-" + Guid.NewGuid()) }
            };
            // Each extra "key=value" replaces or adds a setting, split at the first '=', so
            // "dhcp=1" sets dhcp to "1".
            foreach (string e in extra) settings[e.Split('=')[0]] = e.Substring(e.IndexOf('=') + 1);
            SimClock clock = new SimClock(settings);
            clock.Start();
            return clock;
        }
    }

    static class Archives
    {
        /// <summary>Sections as (product, version, data length).</summary>
        public static byte[] Make(params Tuple<int, string, int>[] sections)
        {
            // The layout is the ASCII header, an int32 section count, then for each section an
            // int32 product, the byte 1, the version as a BinaryWriter length-prefixed string, an
            // int32 data length and the data. All integers are little-endian.
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(System.Text.Encoding.ASCII.GetBytes(BeltaraArchive.Header));
            w.Write(sections.Length);
            foreach (var s in sections)
            {
                w.Write(s.Item1);
                w.Write((byte)1);
                w.Write(s.Item2);
                w.Write(s.Item3);
                // Data byte i is i*7+product, truncated to a byte, so product 12 starts 12, 19, 26
                // and each product's payload differs.
                w.Write(Enumerable.Range(0, s.Item3).Select(i => (byte)(i * 7 + s.Item1)).ToArray());
            }
            return ms.ToArray();
        }

        public static Tuple<int, string, int> S(int product, string version, int length = 100)
        {
            return Tuple.Create(product, version, length);
        }

        public static BeltaraArchive Open(params Tuple<int, string, int>[] sections)
        {
            BeltaraArchive archive = new BeltaraArchive();
            // The result of Open is not checked, so this returns the archive even when loading
            // failed.
            archive.Open(new MemoryStream(Make(sections)));
            return archive;
        }
    }
}
