using System.Diagnostics;
using System.Threading;
using Stubs;
using UrgLidar;
using Xunit;
using static Lidar3DScanner.Tests.StandIns;

namespace Lidar3DScanner.Tests
{
    public class UrgLidarCommTests
    {
        static UrgLidarComm Open()
        {
            var lidar = new UrgLidarComm();
            Assert.Equal(UrgLidarResult.RET_SUCCESS, lidar.OpenNetwork("127.0.0.1", LidarPort.ToString()));
            return lidar;
        }

        /// <summary>
        /// Each step takes size values: each echo's distance followed, when intensity is on, by its
        /// intensity, so the echoes are width values apart.
        /// </summary>
        static void AssertEchoes(double[] data, int size, bool intensity)
        {
            // Steps run from 0 to AMAX inclusive.
            for (int s = 0; s <= UrgLidarStub.AMAX; s++)
            {
                int r = UrgLidarStub.Distance(s), width = intensity ? 2 : 1;
                Assert.Equal(r * 0.001, data[s * size], 6);
                if (intensity) Assert.Equal(UrgLidarStub.Intensity(r) * 0.001, data[s * size + 1], 6);
                // A size below 3 means single echo, which has no second or third echo to check.
                if (size < 3) continue;
                // The stub gives a second echo 500 mm beyond the first only on some steps, and 0
                // elsewhere; the third echo is always 0.
                double second = UrgLidarStub.HasSecondEcho(s) ? (r + 500) * 0.001 : 0;
                Assert.Equal(second, data[s * size + width], 6);
                Assert.Equal(0, data[s * size + 2 * width]);
            }
        }

        [Fact]
        public void OpensWithTheLidarParametersAndTakesSingleScans()
        {
            UrgLidarComm lidar = Open();
            Assert.Equal("UTM-30LX-EW", lidar.UrgModel);
            Assert.Equal("STUB0001", lidar.UrgSN);
            Assert.Equal(0.023, lidar.DistMin, 6);
            Assert.Equal(60.0, lidar.DistMax, 6);
            Assert.Equal(1081, lidar.StepTotal);
            // Step 0 at -135 degrees and step 540 at 0 degrees give 135 / 540 = 0.25 degrees per
            // step over the 1081 steps.
            Assert.Equal(-135.0, lidar.ScanAngleDeg[0], 6);
            Assert.Equal(0.0, lidar.ScanAngleDeg[540], 6);
            Assert.True(lidar.IOtime_avg > 0);

            var data = new double[1081];
            // Before the laser is switched on, acquisition is refused.
            Assert.Equal(UrgLidarResult.RET_LIDARSTATUS_BAD, lidar.AcquireData(false, false, data, out double ts, out int tsl, out int size, out int total));
            Assert.Equal(UrgLidarResult.RET_SUCCESS, lidar.SwitchLaserOn());
            foreach (bool multiecho in new[] { false, true })
                foreach (bool intensity in new[] { false, true })
                {
                    double now = 1000.0 * Stopwatch.GetTimestamp() / Stopwatch.Frequency;
                    // The buffer holds 1081 steps times 2 with intensity times 3 with multi-echo,
                    // for example 6486 values with both.
                    data = new double[1081 * (intensity ? 2 : 1) * (multiecho ? 3 : 1)];
                    Assert.Equal(UrgLidarResult.RET_SUCCESS, lidar.AcquireData(intensity, multiecho, data, out ts, out tsl, out size, out total));
                    // The timestamp is in host milliseconds from Stopwatch and must fall within 50
                    // ms of the request.
                    Assert.InRange(ts, now - 50, now + 50);
                    AssertEchoes(data, size, intensity);
                }
            Assert.Equal(UrgLidarResult.RET_SUCCESS, lidar.SwitchLaserOff());
            lidar.CloseConnection();
            Assert.Equal(UrgLidarStatus.STATUS_OFFLINE, lidar.LidarCurrentStatus);
        }

        [Fact]
        public void StateTimeResetAndContinuousScan()
        {
            UrgLidarComm lidar = Open();
            Assert.Equal(UrgLidarResult.RET_SUCCESS, lidar.UrgGetStateInfo(out string model, out string laser, out string speed,
                out string mode, out string rate, out string time, out string state));
            Assert.Equal("UTM-30LX-EW", model);
            Assert.Equal("OFF", laser);

            Assert.Equal(UrgLidarResult.RET_LIDARSTATUS_BAD, lidar.SynchronizeLidarTime(out int lt, out double ht));    // not in time mode
            Assert.Equal(UrgLidarResult.RET_SUCCESS, lidar.SwitchTimeMode(true));
            Assert.Equal(UrgLidarResult.RET_SUCCESS, lidar.SynchronizeLidarTime(out lt, out ht));
            Assert.Equal(UrgLidarResult.RET_SUCCESS, lidar.SwitchTimeMode(false));
            // A LiDAR time 1000 ms past the synchronised one maps to a host time 1000 ms later.
            Assert.Equal(ht + 1000, lidar.LocalizeLidarTime(lt + 1000, ht + 1000), 3);
            Assert.Equal(ht + 1000, lidar.LocalizeLidarTime(lt + 1000 - 0x1000000, ht + 1000), 3);    // 24-bit wrap
            Assert.True(lidar.TestIOTime(3) > 0);

            Thread.Sleep(500);    // the clock rate is measured from the first synchronisation at opening
            Assert.Equal(UrgLidarResult.RET_SUCCESS, lidar.SwitchTimeMode(true));
            Assert.Equal(UrgLidarResult.RET_SUCCESS, lidar.SynchronizeLidarClockTime(out lt, out ht));
            Assert.Equal(UrgLidarResult.RET_SUCCESS, lidar.SwitchTimeMode(false));
            Assert.InRange(lidar.K_Lidar2Host, 0.95, 1.05);    // the stand-in's clock runs at the host's rate

            // After Reset the LiDAR is idle.
            lidar.Reset();
            Assert.Equal(UrgLidarStatus.STATUS_IDLE, lidar.LidarCurrentStatus);

            Assert.Equal(UrgLidarResult.RET_SUCCESS, lidar.StartContinuousScan(true, true));
            for (int frame = 0; frame < 3; frame++)
            {
                Assert.True(Pump(() => lidar.LidarDataReady, 2000));
                lidar.ReadLidarData(out double[] data, out double ts, out int tsl, out int size, out int total);
                // Six values per step: three echoes, each with its intensity.
                Assert.Equal(6, size);
                Assert.Equal(1081, total);
                AssertEchoes(data, size, true);
            }
            Assert.Equal(UrgLidarResult.RET_SUCCESS, lidar.SwitchLaserOff());
            // Switching the laser off ends the continuous scan and leaves the LiDAR idle.
            Assert.Equal(UrgLidarStatus.STATUS_IDLE, lidar.LidarCurrentStatus);
            lidar.CloseConnection();
        }
    }
}
