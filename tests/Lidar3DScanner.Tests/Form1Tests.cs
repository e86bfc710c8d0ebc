/*
 * xUnit tests that drive Form1 through its named controls. Each test shows a fresh window, then
 * checks the status text, the display colour, the saved command file or the window position,
 * waiting on conditions with Pump.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;
using static Lidar3DScanner.Tests.StandIns;

namespace Lidar3DScanner.Tests
{
    public class Form1Tests
    {
        [Fact]
        public void WindowStartsOffline()
        {
            using (var f = new Form1())
            {
                f.Show();
                var status = Find<TextBox>(f, "textStatus");
                // With no device connected, the status text is expected to read Off-line.
                Assert.True(Pump(() => status.Text == "Off-line", 2000));
                Assert.Equal("3D LiDAR Dense Scanner", f.Text);
                Assert.IsType<Lidar3DControl>(Find<Control>(f, "ScannerControl"));
            }
        }

        [Fact]
        public void StatusFollowsAScanStartedWithTheScanButton()
        {
            using (var f = new Form1())
            {
                f.Show();
                var status = Find<TextBox>(f, "textStatus");
                Connected(Find<Lidar3DControl>(f, "ScannerControl"));
                Assert.True(Pump(() => status.Text == "3D LiDAR Idle", 2000));
                // In GetCurrentCmd's format, the expected "1/1: 20°, 20°/s" lacks "@", which marks
                // a mode-0 (absolute) command.
                Find<TextBox>(f, "textCmds").Text = "20,20";
                // With saving on, SetCommands writes to a file, so no display program needs to be
                // listening.
                Find<CheckBox>(f, "checkSaveData").Checked = true;
                Find<Button>(f, "btnScan").PerformClick();
                Assert.True(Pump(() => status.Text == "Scanning \r\n1/1: 20°, 20°/s", 2000), status.Text);
                // Waits for the scan thread to finish and return to idle; a 20° move at 20°/s
                // takes about one second.
                Assert.True(Pump(() => status.Text == "3D LiDAR Idle"), status.Text);
            }
        }

        [Fact]
        public void SpeedPlotReplacesTheDial()
        {
            using (var f = new Form1())
            {
                f.Show();
                Control display = Find<Control>(f, "RSDisplay");
                Find<CheckBox>(f, "checkPanelSpeedPlot").Checked = true;
                // Checking the speed-plot box turns the display background black, and unchecking
                // it restores SystemColors.Control.
                Assert.True(Pump(() => display.BackColor == Color.Black, 2000));
                Find<CheckBox>(f, "checkPanelSpeedPlot").Checked = false;
                Assert.True(Pump(() => display.BackColor == SystemColors.Control, 2000));
            }
        }

        [Fact]
        public void CommandListRoundTripsThroughScanCmdsTxt()
        {
            using (var f = new Form1())
            {
                f.Show();
                var cmds = Find<TextBox>(f, "textCmds");
                // After save, clear and load, the text must return unchanged apart from trailing
                // whitespace.
                cmds.Text = "180,10\r\n@0,20";
                Find<Button>(f, "btnSaveCmds").PerformClick();
                Assert.True(File.Exists(Path.Combine(WorkDir, "ScanCmds.txt")));
                cmds.Text = "";
                Find<Button>(f, "btnLoadCmds").PerformClick();
                Assert.Equal("180,10\r\n@0,20", cmds.Text.TrimEnd());
            }
        }

        [Fact]
        public void PositioningMovesTheWindowToTheCorner()
        {
            using (var f = new Form1())
            {
                f.Show();
                f.Location = new Point(100, 80);
                Find<Button>(f, "btnPositioning").PerformClick();
                // Positioning is expected to move the window to the screen origin.
                Assert.Equal(new Point(0, 0), f.Location);
            }
        }
    }
}
