/*
 * Entry point: names the tool for the main window's caption, opens the shared log and runs the
 * main window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace UniversalUpgradeTool
{
    static class Program
    {
        public static readonly string Title = "Universal Upgrade Tool";
        public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        [STAThread]
        static void Main()
        {
            ObmeLix.Logger.debug = new ObmeLix.Logger(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UniversalUpgradeTool.log"));
            Application.Run(new UniversalUpgrader());
        }
    }
}
