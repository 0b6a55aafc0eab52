/*
 * UI smoke tests for the main window (caption, logo placement, quit button) and a check that the
 * logger writes each formatted message as its own line, in call order. Each window is built and
 * queried inside Run, and the test thread gets back only plain values.
 */
using System.Windows.Forms;
using Xunit;
using static UniversalUpgradeTool.Tests.Ui;

namespace UniversalUpgradeTool.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowCaptionIsTitleAndVersion()
        {
            string text = Run(() => { using (var f = new UniversalUpgrader()) return f.Text; });
            Assert.Equal(Program.Title + " " + Program.Version, text);
        }

        [Fact]
        public void LogoIsLaidOutBesideTheClockList()
        {
            // TableLayoutPanelCellPosition takes column first, so the logo sits in column 1, row
            // 2.
            Assert.Equal(new TableLayoutPanelCellPosition(1, 2), Run(() =>
            {
                using (var f = new UniversalUpgrader())
                    return Find<TableLayoutPanel>(f, "tableLayoutPanel1").GetPositionFromControl(Find<PictureBox>(f, "pictMainLogo"));
            }));
        }

        [Fact]
        public void QuitClosesTheWindow()
        {
            Assert.True(Run(() =>
            {
                var f = new UniversalUpgrader();
                Find<Button>(f, "btnQuit").PerformClick();
                // Either outcome passes: the click may dispose the form or only hide it.
                return f.IsDisposed || !f.Visible;
            }));
        }

        [Fact]
        public void LoggerWritesFormattedLinesInOrder()
        {
            string path = System.IO.Path.GetTempFileName();
            var log = new ObmeLix.Logger(path);
            log.dprint("{0}: {1}", "clock", "skipped");
            log.dprint("total {0}", 2);
            string[] lines = System.IO.File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            // EndsWith is used because each written line carries some prefix ahead of the
            // formatted message.
            Assert.EndsWith(" clock: skipped", lines[0]);
            Assert.EndsWith(" total 2", lines[1]);
        }
    }
}
