using System.Threading;
using RotaryStage;
using Stubs;
using Xunit;
using static Lidar3DScanner.Tests.StandIns;

namespace Lidar3DScanner.Tests
{
    public class RotaryStageCommTests
    {
        const int Port = 24002;

        [Fact]
        public void MovesEstimatesAndSetsTheController()
        {
            var stub = new PmcStageStub(Port, 1);
            var pmc = new RotaryStageComm();
            try
            {
                Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.OpenNetwork("127.0.0.1", Port.ToString(), 9600));
                Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.InitPmc(1));
                Assert.True(pmc.commtime_avg > 0);    // TestCommTime ran
                Assert.Equal(16u, pmc.PmcMicroStep);

                // absolute moves end on the nearest micro step: 2.01 * 16 / 0.02 = 1607.9999...
                foreach (var (target, pos) in new[] { (2.01, 1608), (0.0, 0) })
                {
                    Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.StartMoveTo(20, target, out double tsTo));
                    // Waiting first for the motion to show keeps the next wait from passing on the
                    // halted state left from before the move.
                    Assert.True(Pump(() => pmc.stage_speed != 0, 1000));
                    Assert.True(Pump(() => pmc.move_status <= RsMotionStatus.MOT_HALT));
                    // The second pass moves back to 0, so every later move starts from angle 0.
                    Assert.Equal(pos, pmc.PmcCurrentPos);
                }

                // step move: reaches the target, and the estimate follows the motion
                Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.StartMoveAngle(10, 5, out double ts));
                Assert.True(Pump(() => pmc.stage_speed != 0, 1000));
                // A new move is refused while one is running, and the running move keeps its
                // target.
                Assert.Equal(RotaryStageResult.RET_ON_MOVING, pmc.StartMoveStep(10, 100, out double ts2));
                Assert.True(Pump(() => pmc.move_status <= RsMotionStatus.MOT_HALT));
                Assert.Equal(RsMotionStatus.MOT_HALT_REACHED, pmc.move_status);
                Assert.Equal(5, pmc.PmcCurrentAngle, 2);
                // If ts is in milliseconds, 250 ms at 10°/s gives 2.5°, and the range allows for
                // timing.
                Assert.InRange(pmc.EstimateAngle(ts + 250), 2.2, 2.8);
                Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.GetStatusReg2(out uint st2));
                Assert.Equal(0x10u, st2 & 0x10);    // clockwise

                // velocity mode, backwards
                Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.StartMoveon(-10, out ts));
                // After 300 ms at 10°/s backwards from 5°, about 5 − 3 = 2° is left, which is
                // checked below.
                Thread.Sleep(300);
                Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.GetStatusReg1(out uint st1));
                Assert.Equal(3u, st1 & 3);    // busy, velocity mode
                Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.StopMoveon());
                Assert.True(Pump(() => pmc.stage_speed == 0 && pmc.move_status <= RsMotionStatus.MOT_HALT));
                Assert.InRange(pmc.PmcCurrentAngle, 0, 4.5);

                // settings
                Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.IOWrite(0x5));
                Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.IORead(out uint gpio));
                Assert.Equal(5u, gpio);
                pmc.PmcMaxCurrent = 100;
                Assert.Equal(400u, pmc.PmcMaxCurrent);    // clamped to 400..4000
                Assert.True(pmc.SetPmcSpeedCurve(10, 5000, 9, 7));    // kept as limited and sent
                // Start velocity 10 is raised to 65, stop velocity 5000 is capped at 3000, and
                // both coefficients, 9 and 7, are capped at 5.
                Assert.Equal(new uint[] { 65, 3000, 5, 5 }, new[] { pmc.PmcStartVelocity, pmc.PmcStopVelocity, pmc.PmcAccCoef, pmc.PmcDecCoef });
                double angle = pmc.PmcCurrentAngle;
                pmc.PmcMicroStep = 8;
                Assert.Equal(8u, pmc.PmcMicroStep);
                // From 16 to 8 micro steps the same angle takes half as many steps (angle × 8 /
                // 0.02).
                Assert.Equal(angle, pmc.PmcCurrentAngle, 6);    // kept across the micro step change
                Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.SetBaud(115200));
                Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.SaveAllPara());
                Assert.True(pmc.TestCommTime(2) > 0);

                // the address changes during a move: address 1 answers no more, and the move ends with the connection
                Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.StartMoveAngle(10, 90, out ts));
                Assert.True(Pump(() => pmc.stage_speed != 0, 1000));
                Assert.Equal(RotaryStageResult.RET_SUCCESS, pmc.SetAddress(2));
                Assert.True(Pump(() => pmc.GetStatusReg1(out st1) == RotaryStageResult.RET_ADDRESS_ERR, 1000));
                pmc.CloseConnection();
                // Closing the connection during the move must leave the move status at MOT_HALT.
                Assert.True(Pump(() => pmc.move_status == RsMotionStatus.MOT_HALT, 1000));
            }
            finally
            {
                // Runs even after a failed assertion, so the port is always freed. On success this
                // is the second close, so a repeated close must be harmless.
                pmc.CloseConnection();
                stub.Stop();
            }
        }

        [Fact]
        public void NothingBehindTheAddressGivesTheClassErrors()
        {
            var pmc = new RotaryStageComm();
            // Nothing listens on port 24999, so the connection fails, and the failed open leaves
            // the class unconnected.
            Assert.Equal(RotaryStageResult.RET_DTU_CONNECT_FAIL, pmc.OpenNetwork("127.0.0.1", "24999", 9600));
            Assert.Equal(RotaryStageResult.RET_NOT_CONNECTED, pmc.AbortMove());
            // A host that cannot be parsed is an argument error, not a connection failure.
            Assert.Equal(RotaryStageResult.RET_ARGUMENT_ERR, pmc.OpenNetwork("no address", "1", 9600));
        }
    }
}
