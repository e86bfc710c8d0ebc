// Stand-in for the Hokuyo URG LiDAR (SCIP 2.0 over TCP), for machines without the device.
// It answers the commands that UrgLidarComm sends (PP, VV, II, TM0/1/2, BM, QT, RS, GD/GE/HD/HE, MD/ME/ND/NE)
// from its own state and clock. Distances come from a room seen in the vertical scan plane:
// a wall in front and behind, the floor below and the ceiling above; intensities come from the distance,
// and every tenth step has a second echo 500 mm beyond the first.
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class UrgLidarStub : TcpStandIn
    {
        public const int DMIN = 23, DMAX = 60000, ARES = 1440, AMIN = 0, AMAX = 1080, AFRT = 540, SCAN = 2400;
        // The room in the scan plane, in mm from the LiDAR: u forward, v up
        public const int FrontWall = 3000, BackWall = 2000, Floor = 1200, Ceiling = 1800;

        private readonly Stopwatch clock = Stopwatch.StartNew();

        public UrgLidarStub(int port)
            : base(port)
        {
        }

        /// <summary>Distance in mm that the scene gives at a step.</summary>
        public static int Distance(int step)
        {
            double t = (step - AFRT) * 2 * Math.PI / ARES;
            double c = Math.Cos(t), s = Math.Sin(t), r = DMAX;
            if (c > 1e-9) r = Math.Min(r, FrontWall / c);
            if (c < -1e-9) r = Math.Min(r, BackWall / -c);
            if (s > 1e-9) r = Math.Min(r, Ceiling / s);
            if (s < -1e-9) r = Math.Min(r, Floor / -s);
            return (int)Math.Round(r);
        }

        public static int Intensity(int distance)
        {
            return 1000000 / distance;
        }

        public static bool HasSecondEcho(int step)
        {
            return step % 10 == 0;
        }

        protected override void Serve(TcpClient client)
        {
            new Session(this, client).Serve();
        }

        private int Time()
        {
            return (int)(clock.ElapsedMilliseconds & 0xFFFFFF);
        }

        private class Session
        {
            private readonly UrgLidarStub urg;
            private readonly TcpClient client;
            private readonly NetworkStream stream;
            private bool laserOn, timeMode;
            private int scanId;          // counts continuous scans, so that an old frame thread stops

            public Session(UrgLidarStub urg, TcpClient client)
            {
                this.urg = urg;
                this.client = client;
                stream = client.GetStream();
            }

            public void Serve()
            {
                var line = new StringBuilder();
                var buf = new byte[4096];
                try
                {
                    int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            if (buf[i] != '\n') { line.Append((char)buf[i]); continue; }
                            if (line.Length > 0) Answer(line.ToString());
                            line.Clear();
                        }
                    }
                }
                catch (Exception) { }
                lock (this) scanId++;
                client.Close();
            }

            private void Answer(string echo)
            {
                string cmd = echo.Split(';')[0];
                string code = cmd.Length >= 2 ? cmd.Substring(0, 2) : cmd;
                var data = new StringBuilder();
                string status = "00";
                lock (this)
                {
                    switch (code)
                    {
                        case "PP":
                            Info(data, "MODL", "UTM-30LX-EW");
                            Info(data, "DMIN", DMIN.ToString());
                            Info(data, "DMAX", DMAX.ToString());
                            Info(data, "ARES", ARES.ToString());
                            Info(data, "AMIN", AMIN.ToString());
                            Info(data, "AMAX", AMAX.ToString());
                            Info(data, "AFRT", AFRT.ToString());
                            Info(data, "SCAN", SCAN.ToString());
                            break;
                        case "VV":
                            Info(data, "VEND", "Stand-in of stubs/");
                            Info(data, "PROD", "UTM-30LX-EW");
                            Info(data, "FIRM", "1.0.0");
                            Info(data, "PROT", "SCIP 2.0");
                            Info(data, "SERI", "STUB0001");
                            break;
                        case "II":
                            Info(data, "MODL", "UTM-30LX-EW");
                            Info(data, "LASR", laserOn ? "ON" : "OFF");
                            Info(data, "SCSP", SCAN.ToString());
                            Info(data, "MESM", timeMode ? "Time mode" : "Idle");
                            Info(data, "SBPS", "Ethernet");
                            Info(data, "TIME", urg.Time().ToString("X6"));
                            Info(data, "STAT", "Stable");
                            break;
                        case "TM":
                            if (laserOn) status = "02";
                            else if (cmd == "TM0") timeMode = true;
                            else if (cmd == "TM2") timeMode = false;
                            else if (cmd == "TM1" && timeMode) Line(data, Encode(urg.Time(), 4));
                            else status = "01";
                            break;
                        // This stub answers status 00 to BM even when the laser is already on,
                        // whereas the device answers 02 in that case.
                        case "BM":
                            laserOn = true;
                            timeMode = false;
                            break;
                        case "QT":
                        case "RS":
                            laserOn = timeMode = false;
                            scanId++;
                            break;
                        case "GD":
                        case "GE":
                        case "HD":
                        case "HE":
                            if (!laserOn || !Steps(cmd, out int s1, out int s2)) status = "10";
                            else Scan(data, code, s1, s2);
                            break;
                        case "MD":
                        case "ME":
                        case "ND":
                        case "NE":
                            if (!Steps(cmd, out int m1, out int m2) || cmd.Length < 15)
                            {
                                status = "10";
                                break;
                            }
                            laserOn = true;
                            timeMode = false;
                            int id = ++scanId;
                            int count = int.Parse(cmd.Substring(13, 2));
                            // Every frame sent by Frames repeats the echo exactly as the command
                            // arrived, whereas the device lowers the remaining-scan count in the
                            // echo of each frame.
                            new Thread(() => Frames(echo, code, m1, m2, count, id)) { IsBackground = true }.Start();
                            break;
                        default:
                            status = "0E";
                            break;
                    }
                    Send(echo, status, data.ToString());
                }
            }

            private void Frames(string echo, string code, int s1, int s2, int count, int id)
            {
                double interval = 60000.0 / SCAN;
                Stopwatch sw = Stopwatch.StartNew();
                for (int k = 1; count == 0 || k <= count; k++)
                {
                    var data = new StringBuilder();
                    lock (this)
                    {
                        if (scanId != id) return;
                        Scan(data, code, s1, s2);
                        if (!Send(echo, "99", data.ToString())) return;
                    }
                    int wait = (int)(k * interval - sw.ElapsedMilliseconds);
                    if (wait > 0) Thread.Sleep(wait);
                }
            }

            private bool Send(string echo, string status, string data)
            {
                string reply = echo + "\n" + status + Sum(status) + "\n" + data + "\n";
                byte[] bytes = Encoding.ASCII.GetBytes(reply);
                try
                {
                    stream.Write(bytes, 0, bytes.Length);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            private static bool Steps(string cmd, out int s1, out int s2)
            {
                s1 = s2 = 0;
                return cmd.Length >= 10 && int.TryParse(cmd.Substring(2, 4), out s1) && int.TryParse(cmd.Substring(6, 4), out s2)
                    && AMIN <= s1 && s1 <= s2 && s2 <= AMAX;
            }

            /// <summary>
            /// The cluster-count digits after the end step are ignored, so every step from s1 to s2
            /// gives its own value; the device merges each cluster of adjacent steps into one
            /// value, and for MD/ME/ND/NE this stub also ignores the scan-skip digit.
            /// </summary>
            private void Scan(StringBuilder data, string code, int s1, int s2)
            {
                bool intensity = code[1] == 'E';
                bool multiecho = code[0] == 'H' || code[0] == 'N';
                Line(data, Encode(urg.Time(), 4));
                var values = new StringBuilder();
                for (int s = s1; s <= s2; s++)
                {
                    int r = Distance(s);
                    values.Append(Encode(r, 3));
                    if (intensity) values.Append(Encode(Intensity(r), 3));
                    if (multiecho && HasSecondEcho(s))
                    {
                        values.Append('&').Append(Encode(r + 500, 3));
                        if (intensity) values.Append(Encode(Intensity(r + 500), 3));
                    }
                }
                for (int i = 0; i < values.Length; i += 64)
                    Line(data, values.ToString(i, Math.Min(64, values.Length - i)));
            }

            private static void Info(StringBuilder data, string name, string value)
            {
                Line(data, name + ":" + value + ";");
            }

            private static void Line(StringBuilder data, string text)
            {
                data.Append(text).Append(Sum(text)).Append('\n');
            }
        }

        private static char Sum(string text)
        {
            int sum = 0;
            foreach (char c in text) sum += c;
            return (char)((sum & 0x3f) + 0x30);
        }

        private static string Encode(int value, int chars)
        {
            var c = new char[chars];
            for (int i = 0; i < chars; i++)
                c[chars - 1 - i] = (char)(((value >> (6 * i)) & 0x3f) + 0x30);
            return new string(c);
        }
    }
}
