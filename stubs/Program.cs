// Starts the stand-ins of stubs/ on 127.0.0.1, for machines without the devices:
// the URG LiDAR (port 10940), the PMC stage behind its network DTU (port 4001, PMC address 1)
// and the 3D display program (port 9800, Lidar3DControl.Display3DPort).
// Arguments name the ones to start (lidar, stage, display); none starts all three.
using System;
using System.Linq;
using System.Threading;

namespace Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0) args = new[] { "lidar", "stage", "display" };
            if (args.Contains("lidar")) new UrgLidarStub(10940);
            if (args.Contains("stage")) new PmcStageStub(4001, 1);
            if (args.Contains("display")) new Display3DStub(9800);
            Console.WriteLine("stand-ins started on 127.0.0.1: " + string.Join(", ", args));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
