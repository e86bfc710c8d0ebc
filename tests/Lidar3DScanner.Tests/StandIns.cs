using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Lidar3DScanner;
using RotaryStage;
using Stubs;
using UrgLidar;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lidar3DScanner.Tests
{
    /// <summary>The stand-ins of stubs/ on 127.0.0.1, started once, and helpers to drive the window's controls.</summary>
    static class StandIns
    {
        public static readonly int LidarPort = 20940, StagePort = 24001;
        static readonly UrgLidarStub lidar = new UrgLidarStub(LidarPort);
        static readonly PmcStageStub stage = new PmcStageStub(StagePort, 1);
        /// <summary>
        /// The process Id keeps concurrent test runs from sharing a directory.
        /// </summary>
        public static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "lidar3d-tests-" + Process.GetCurrentProcess().Id);

        static StandIns()
        {
            Directory.CreateDirectory(WorkDir);
            // Scans write their files relative to the current directory.
            Directory.SetCurrentDirectory(WorkDir);
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            // Searches nested controls too; a missing name throws IndexOutOfRangeException.
            return (T)parent.Controls.Find(name, true)[0];
        }

        /// <summary>Types the stand-ins' addresses into a Lidar3DControl's fields.</summary>
        public static Lidar3DControl Point(Lidar3DControl c)
        {
            Find<TextBox>(c, "textLidarAddr").Text = "127.0.0.1";
            Find<TextBox>(c, "textLidarPort").Text = LidarPort.ToString();
            Find<TextBox>(c, "textStageAddr").Text = "127.0.0.1";
            Find<TextBox>(c, "textStagePort").Text = StagePort.ToString();
            return c;
        }

        public static Lidar3DControl Connected(Lidar3DControl c = null)
        {
            // A new control is made when none is passed.
            Point(c ?? (c = new Lidar3DControl()));
            Assert.Equal(UrgLidarResult.RET_SUCCESS, c.SwitchLidarConnection());
            Assert.Equal(RotaryStageResult.RET_SUCCESS, c.SwitchStageConnection());
            return c;
        }

        /// <summary>Runs the message loop until the condition holds or the time is over; returns the condition.</summary>
        public static bool Pump(Func<bool> until, int ms = 10000)
        {
            var sw = Stopwatch.StartNew();
            bool done;
            // The condition is tested before each wait, so one that already holds returns at once;
            // on timeout its last value, false, is returned.
            while (!(done = until()) && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done;
        }
    }
}
