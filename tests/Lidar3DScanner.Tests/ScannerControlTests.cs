using System;
using System.IO;
using System.Linq;
using System.Threading;
using RotaryStage;
using Stubs;
using UrgLidar;
using Xunit;
using static Lidar3DScanner.Tests.StandIns;

namespace Lidar3DScanner.Tests
{
    public class ScannerControlTests
    {
        /// <summary>
        /// Each column is one command and the second row is its speed, since a column with speed 0
        /// is dropped; the saved-scan test expects this sweep to cover about 0 to 20 degrees and
        /// leave the stage back at 0.
        /// </summary>
        static readonly double[,] ScanCmds = { { 20, 0 }, { 20, 20 }, { 1, 0 } };    // "20,20" then "@0,20"

        [Fact]
        public void LidarConnectsThroughTheFieldsAndShowsErrors()
        {
            using (var c = Point(new Lidar3DControl()))
            {
                Assert.Equal(UrgLidarResult.RET_SUCCESS, c.SwitchLidarConnection());
                Assert.Equal(-1, c.LidarStatus);     // the stage is not connected yet
                Assert.Equal(RotaryStageResult.RET_SUCCESS, c.SwitchStageConnection());
                // LidarStatus turns 0 only once both the LiDAR and the stage are connected.
                Assert.Equal(0, c.LidarStatus);
                Assert.Equal(UrgLidarResult.RET_SUCCESS, c.SwitchLidarConnection());    // disconnect
                Assert.Equal(-1, c.LidarStatus);

                // Nothing listens on port 20999, so opening fails at the network connect.
                Find<System.Windows.Forms.TextBox>(c, "textLidarPort").Text = "20999";
                Assert.Equal(UrgLidarResult.RET_NET_CONNECT_FAIL, c.SwitchLidarConnection());
                // With "COM_NONE" as the address, opening fails with RET_COMP_OPEN_FAIL rather
                // than a network result.
                Find<System.Windows.Forms.TextBox>(c, "textLidarAddr").Text = "COM_NONE";
                Find<System.Windows.Forms.TextBox>(c, "textLidarPort").Text = "115200";
                Assert.Equal(UrgLidarResult.RET_COMP_OPEN_FAIL, c.SwitchLidarConnection());
            }
        }

        [Fact]
        public void StageConnectsOnlyAtItsPmcAddress()
        {
            using (var c = Point(new Lidar3DControl()))
            {
                Find<System.Windows.Forms.TextBox>(c, "textPmcAddr").Text = "7";
                Assert.Equal(RotaryStageResult.RET_ADDRESS_ERR, c.SwitchStageConnection());
                Assert.Equal(0, c.pmc.connect_type);    // closed again, so that it can be retried
                Find<System.Windows.Forms.TextBox>(c, "textPmcAddr").Text = "1";
                Assert.Equal(RotaryStageResult.RET_SUCCESS, c.SwitchStageConnection());
                Assert.True(c.pmc.isReady);
                Assert.Equal(0, c.pmc.PmcCurrentAngle);
                Assert.Equal(RotaryStageResult.RET_SUCCESS, c.SwitchStageConnection());    // disconnect
                Assert.Equal(0, c.pmc.connect_type);

                Find<System.Windows.Forms.TextBox>(c, "textStageAddr").Text = "COM_NONE";
                Assert.Equal(RotaryStageResult.RET_COMP_OPEN_FAIL, c.SwitchStageConnection());
            }
        }

        [Fact]
        public void OfflineRefusesAndCommandsFollowTheirRules()
        {
            using (var c = new Lidar3DControl())
            {
                Assert.False(c.InitDataSource(1, true, false));
                Assert.False(c.StartScan());
                Assert.Equal(0, c.SetCommands(new double[,] { { 10 }, { 0 }, { 1 } }, false, true));    // speed 0 is dropped
                // The middle column has speed 0, so two of the three commands are kept.
                Assert.Equal(2, c.SetCommands(new double[,] { { 10, 5, 7 }, { 10, 0, 10 }, { 1, 1, 0 } }, false, true));
                // With the first flag true, these two columns give a count of 4.
                Assert.Equal(4, c.SetCommands(new double[,] { { 10, 7 }, { 10, 10 }, { 1, 0 } }, true, true));
                Assert.Equal(1, c.SetCommands(new double[,] { { 10 }, { 10 }, { 1 } }, false, true));
                // Commands alone are not enough: nothing is connected and no data source is set.
                Assert.False(c.StartScan());
            }
        }

        [Fact]
        public void SavedScanPutsPointsOnTheSceneAcrossTheSweepAndWritesTracks()
        {
            using (var c = Connected())
            {
                Assert.True(c.InitDataSource(3, true, false));
                Assert.Equal(2, c.SetCommands(ScanCmds, false, true));
                Assert.True(c.StartScan());
                // While a scan runs, StartScan, InitDataSource and SetCommands all refuse.
                Assert.False(c.StartScan());    // already scanning
                Assert.False(c.InitDataSource(3, true, false));
                Assert.Equal(0, c.SetCommands(ScanCmds, false, true));    // the scan keeps its commands and file
                // The scan is done when LidarStatus is back at 0, allowing up to 20 s.
                Assert.True(Pump(() => c.LidarStatus == 0, 20000));
                Assert.Equal(0, c.pmc.PmcCurrentAngle, 2);
            }
            // Files are named by data source, here 3; the points file is the one without the
            // _tracks suffix.
            string points = Directory.GetFiles(WorkDir, "Lidar3D_3_*.txt").Where(f => !f.EndsWith("_tracks.txt")).Single();
            string[] lines = File.ReadAllLines(points);
            Assert.Equal("3, 4", lines[0]);    // source 3, LiDAR_Type_4D
            double minP = 360, maxP = -360;
            foreach (string line in lines.Skip(1))
            {
                double[] v = line.Split(',').Select(double.Parse).ToArray();
                // rho is the horizontal distance from the axis and r the full range.
                double rho = Math.Sqrt(v[0] * v[0] + v[1] * v[1]), r = Math.Sqrt(rho * rho + v[2] * v[2]);
                // The stub's room sizes are in millimetres and the file is in metres: each point
                // must lie within 5 mm of the front or back wall (as horizontal radius), the
                // ceiling or the floor.
                double off = new[] { rho - UrgLidarStub.FrontWall / 1000.0, rho - UrgLidarStub.BackWall / 1000.0,
                    v[2] - UrgLidarStub.Ceiling / 1000.0, v[2] + UrgLidarStub.Floor / 1000.0 }.Min(d => Math.Abs(d));
                Assert.True(off < 0.005, line);
                Assert.InRange(v[3] - 1 / r, -0.002, 0.002);    // intensity
                // Front-wall points near height 0 give the azimuth of the sweep; their extremes
                // near 0 and 20 degrees show it covered the whole commanded turn.
                if (Math.Abs(rho - UrgLidarStub.FrontWall / 1000.0) < 0.005 && Math.Abs(v[2]) < 1)
                {
                    double p = Math.Atan2(v[1], v[0]) * 180 / Math.PI;
                    minP = Math.Min(minP, p);
                    maxP = Math.Max(maxP, p);
                }
            }
            // More than 20 full frames of 1081 steps must have been written.
            Assert.True(lines.Length > 20 * 1081, lines.Length.ToString());
            Assert.InRange(minP, -0.5, 0.5);
            Assert.InRange(maxP, 19.5, 20.5);
            string[] tracks = File.ReadAllLines(points.Replace(".txt", "_tracks.txt"));
            // The third column of the track file must reach the 20 degrees the stage was sent to.
            Assert.Equal(20, tracks.Max(t => double.Parse(t.Split(',')[2])), 1);
        }

        [Fact]
        public void UnsavedScanStreamsToTheDisplayProgram()
        {
            var display = new Display3DStub(Lidar3DControl.Display3DPort);
            try
            {
                using (var c = Connected())
                {
                    Assert.True(c.InitDataSource(5, false, false));
                    Assert.Equal(1, c.SetCommands(new double[,] { { 10 }, { 20 }, { 1 } }, false, false));
                    Assert.True(c.StartScan());
                    Assert.True(Pump(() => c.LidarStatus == 0, 20000));
                }
                // The cloud counts as complete only once the control has been disposed and the
                // connection closed.
                Assert.True(Pump(() => display.Clouds.Count == 1 && display.Clouds[0].Closed));
                Display3DStub.Cloud cloud = display.Clouds[0];
                Assert.Equal("5", cloud.Source);
                Assert.Equal("1", cloud.Type);    // LiDAR_Type_3D
                Assert.True(cloud.Points > 10 * 1081);
                // The z extremes of the streamed cloud must match the ceiling and the floor.
                Assert.Equal(UrgLidarStub.Ceiling / 1000.0, cloud.Max[2], 2);
                Assert.Equal(-UrgLidarStub.Floor / 1000.0, cloud.Min[2], 2);
            }
            finally
            {
                display.Stop();
            }
        }

        [Fact]
        public void WithoutTheDisplayProgramCommandsAreSetAndMinusOneReturned()
        {
            using (var c = Connected())
            {
                Assert.True(c.InitDataSource(1, false, false));
                // No display is listening, so -1 is returned although the commands are set.
                Assert.Equal(-1, c.SetCommands(new double[,] { { 90 }, { 20 }, { 1 } }, false, false));
                Assert.True(c.StartScan());    // "no": go on without display
                c.AbortScan();
                // AbortScan brings LidarStatus back to 0 at once.
                Assert.Equal(0, c.LidarStatus);
            }
        }

        [Fact]
        public void EmergencyStopHaltsTheStageAndEndsTheScan()
        {
            using (var c = Connected())
            {
                Assert.True(c.InitDataSource(1, false, false));
                Assert.Equal(1, c.SetCommands(new double[,] { { 180 }, { 20 }, { 1 } }, false, true));
                Assert.True(c.StartScan());
                // Waits until the scan is running (status 3) and the stage has turned past 2
                // degrees.
                Assert.True(Pump(() => c.LidarStatus == 3 && c.pmc.PmcCurrentAngle > 2));
                c.AbortScan();
                Assert.Equal(0, c.LidarStatus);
                // The aborted scan leaves no current command.
                Assert.Equal("", c.GetCurrentCmd());
                // Gives the stage time to come to rest before its status register is read.
                Thread.Sleep(300);
                Assert.Equal(RotaryStageResult.RET_SUCCESS, c.pmc.GetStatusReg1(out uint st));
                Assert.Equal(0u, st & 1);    // not busy
                // The stage must stop well short of the 180 degrees it was sent to.
                Assert.InRange(c.pmc.PmcCurrentAngle, 2, 90);

                // a move made outside a scan stops too
                Assert.Equal(RotaryStageResult.RET_SUCCESS, c.pmc.StartMoveAngle(20, 90, out double ts));
                c.AbortScan();
                Assert.Equal(RotaryStageResult.RET_SUCCESS, c.pmc.GetStatusReg1(out st));
                Assert.Equal(0u, st & 1);
            }
        }
    }
}
