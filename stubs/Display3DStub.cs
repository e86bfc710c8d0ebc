// Stand-in for the separate 3D display program that Lidar3DControl streams a scan to over TCP, for machines without it.
// It accepts connections, reads the first line (data source ID, data type) and the point lines ("x, y, z[, intensity]"),
// and prints for each connection its source, type, number of points and their bounds as they come in and when it closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public class Display3DStub : TcpStandIn
    {
        public class Cloud
        {
            public string Source = "", Type = "";
            public int Points;
            public double[] Min = { double.MaxValue, double.MaxValue, double.MaxValue };
            public double[] Max = { double.MinValue, double.MinValue, double.MinValue };
            public bool Closed;

            public override string ToString()
            {
                string bounds = Points == 0 ? "" : string.Format(", x {0:F3}..{1:F3}, y {2:F3}..{3:F3}, z {4:F3}..{5:F3}",
                    Min[0], Max[0], Min[1], Max[1], Min[2], Max[2]);
                return string.Format("source {0}, type {1}: {2} points{3}{4}", Source, Type, Points, bounds, Closed ? ", closed" : "");
            }
        }

        public readonly List<Cloud> Clouds = new List<Cloud>();

        public Display3DStub(int port)
            : base(port)
        {
        }

        protected override void Serve(TcpClient client)
        {
            var cloud = new Cloud();
            lock (Clouds) Clouds.Add(cloud);
            try
            {
                var reader = new StreamReader(client.GetStream());
                string[] head = (reader.ReadLine() ?? "").Split(',');
                cloud.Source = head[0].Trim();
                if (head.Length > 1) cloud.Type = head[1].Trim();
                Console.WriteLine("display: " + cloud);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] v = line.Split(',');
                    for (int i = 0; i < 3; i++)
                    {
                        double d = double.Parse(v[i]);
                        cloud.Min[i] = Math.Min(cloud.Min[i], d);
                        cloud.Max[i] = Math.Max(cloud.Max[i], d);
                    }
                    if (++cloud.Points % 100000 == 0) Console.WriteLine("display: " + cloud);
                }
            }
            catch (Exception) { }
            client.Close();
            cloud.Closed = true;
            Console.WriteLine("display: " + cloud);
        }
    }
}
