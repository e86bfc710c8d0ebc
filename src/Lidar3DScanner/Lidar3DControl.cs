/*
 * A WinForms user control that joins a URG lidar and a PMC rotary stage into a 3D scanner.
 * SetCommands stores the move list, opens the output (a text file in the working directory, or a
 * TCP stream to the display program on this machine) and writes its header line. StartScan then
 * starts continuous lidar scanning and a background thread. That thread issues each stage move
 * and, while the stage turns, turns buffered lidar frames into x, y, z points using the stage
 * angle estimated at each frame's time. After the last command or an abort it drains the remaining
 * frames, switches the laser off, closes the output, saves the stage tracks when writing to a file
 * and returns to idle. The scan thread and the UI thread share status, cmd_index, output and the
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using RotaryStage;
using UrgLidar;

namespace Lidar3DScanner
{
    /// <summary>
    /// 3D激光雷达扫描控制类。连接激光雷达和转台，按指令转动转台并连续扫描，把雷达帧和转台角度合成为3D点云，
    /// 写入数据文件或发送给3D显示程序。
    /// </summary>
    public partial class Lidar3DControl : UserControl
    {
        #region 成员

        /// <summary>3D显示程序在本机监听的TCP端口</summary>
        public const int Display3DPort = 9800;

        /// <summary>转台控制器</summary>
        public RotaryStageComm pmc = new RotaryStageComm();
        private UrgLidarComm lidar = new UrgLidarComm();

        /// <summary>
        /// Only IDLE, CMD, SCANNING and DONE are ever stored here; OFFLINE comes only from
        /// LidarStatus, when a device is missing.
        /// </summary>
        private LiDAR3D_STATUS status = LiDAR3D_STATUS.LiDAR3D_STATUS_IDLE;
        private int data_src = 1;
        private bool bIntensity = false;
        private bool bMultiEcho = false;
        /// <summary>
        /// Set by InitDataSource, where multi-echo takes precedence over intensity; written as an
        /// int in the output header line.
        /// </summary>
        private LiDAR_Type data_type = LiDAR_Type.LiDAR_Type_none;

        /// <summary>
        /// Each entry is {angle, speed, mode}; entries with speed 0 are never added, so every
        /// stored command has a nonzero speed.
        /// </summary>
        private List<double[]> cmd_list = new List<double[]>();    // 每条指令：角度，转速，0 绝对角度/1 相对角度
        /// <summary>
        /// -1 when no command runs; the scan thread sets it before each move and resets it at the
        /// end, and GetCurrentCmd reads it.
        /// </summary>
        private int cmd_index = -1;
        private string save_name = null;     // 保存数据时的文件名前缀
        private TextWriter output = null;
        private Thread scanThread = null;
        /// <summary>
        /// Set by AbortScan on the caller's thread and polled by the scan loop between steps.
        /// </summary>
        private bool bAbort = false;

        private int frames = 0;
        private int points = 0;
        /// <summary>
        /// Stage angle in degrees of the last frame read; drawn by commMon_Paint with frames and
        /// points.
        /// </summary>
        private double last_angle = 0;

        #endregion

        /// <summary>
        /// 控件的构造器
        /// </summary>
        public Lidar3DControl()
        {
            InitializeComponent();    //组件的初始化函数
        }

        #region 公开接口方法

        /// <summary>
        /// 扫描器状态，LiDAR3D_STATUS 的值。雷达未连接或转台未连接、未初始化时为 -1。
        /// </summary>
        public int LidarStatus
        {
            get
            {
                // A CurrentConnectType of 0 means no lidar connection, the same test
                // SwitchLidarConnection makes with > 0.
                if (lidar.CurrentConnectType == 0 || !pmc.isReady)
                    return (int)LiDAR3D_STATUS.LiDAR3D_STATUS_OFFLINE;
                return (int)status;
            }
        }

        /// <summary>
        /// 当前执行的指令：序号/总数，角度，转速。没有时为空。
        /// </summary>
        public string GetCurrentCmd()
        {
            // Copies cmd_index once, so the bounds check and the lookup use the same value while
            // the scan thread changes it.
            int k = cmd_index;
            if (k < 0 || k >= cmd_list.Count)
                return "";
            double[] cmd = cmd_list[k];
            // Example: index 0 of 2 commands with {90, 10, 0} gives "1/2: @90°, 10°/s"; "@" marks
            // a mode-0 (absolute) command.
            return string.Format("{0}/{1}: {2}{3}°, {4}°/s", k + 1, cmd_list.Count, cmd[2] == 0 ? "@" : "", cmd[0], cmd[1]);
        }

        /// <summary>
        /// 设置数据源ID和数据类型。离线或正在扫描时返回 false。
        /// </summary>
        public bool InitDataSource(int src, bool intensity, bool multiecho)
        {
            // Goes through LidarStatus, so this also refuses when either device is offline.
            if (LidarStatus != (int)LiDAR3D_STATUS.LiDAR3D_STATUS_IDLE)
                return false;

            data_src = src;
            bIntensity = intensity;
            bMultiEcho = multiecho;
            if (multiecho) data_type = LiDAR_Type.LiDAR_Type_multiecho;
            else if (intensity) data_type = LiDAR_Type.LiDAR_Type_4D;
            else data_type = LiDAR_Type.LiDAR_Type_3D;
            return true;
        }

        /// <summary>
        /// 设置扫描指令，并打开数据输出：保存数据时为工作目录下的新文件，否则为本机的3D显示程序。
        /// </summary>
        /// <param name="cmds">3xN：角度(deg)，转速(deg/s)，0 绝对角度/1 相对角度。转速为0的指令被丢弃。</param>
        /// <param name="append">true 时追加到已有指令之后，否则替换</param>
        /// <param name="save_data">true 时保存数据到文件</param>
        /// <returns>指令条数；未找到3D显示程序时为 -1（指令仍已设置）；正在扫描时为 0，不作改变</returns>
        public int SetCommands(double[,] cmds, bool append, bool save_data)
        {
            // Tests the raw field, so unlike StartScan this works while the devices are offline.
            if (status != LiDAR3D_STATUS.LiDAR3D_STATUS_IDLE)
                return 0;
            if (!append)
                cmd_list.Clear();
            for (int i = 0; i < cmds.GetLength(1); i++)
            {
                if (cmds[1, i] != 0)
                    cmd_list.Add(new double[] { cmds[0, i], cmds[1, i], cmds[2, i] });
            }
            // Returns 0 when no command is left after zero-speed entries are dropped; the output
            // is then left unchanged.
            if (cmd_list.Count == 0)
                return 0;

            // Closes any earlier output so each command set gets its own destination and header
            // line.
            CloseOutput();
            save_name = null;
            if (save_data)
            {
                // The prefix is built from the source ID and the local time to the second, so two
                // calls in the same second give the same name.
                save_name = string.Format("Lidar3D_{0}_{1:yyyyMMdd_HHmmss}", data_src, DateTime.Now);
                output = new StreamWriter(save_name + ".txt");
            }
            else
            {
                try
                {
                    // On failure the output stays null from CloseOutput, so a scan started anyway
                    // still counts points but writes none.
                    TcpClient display = new TcpClient("127.0.0.1", Display3DPort);
                    output = new StreamWriter(display.GetStream());
                }
                catch (SocketException)
                {
                    return -1;
                }
            }
            // Header line: source ID and data type as an int, ahead of all point lines.
            output.WriteLine(string.Format("{0}, {1}", data_src, (int)data_type));
            return cmd_list.Count;
        }

        /// <summary>
        /// 开始连续扫描，并在后台线程中依次执行扫描指令。离线、正在扫描或没有指令时返回 false。
        /// </summary>
        public bool StartScan()
        {
            if (LidarStatus != (int)LiDAR3D_STATUS.LiDAR3D_STATUS_IDLE || cmd_list.Count == 0)
                return false;
            // The lidar must be streaming before the thread starts, so frames are buffered from
            // the first move.
            if (lidar.StartContinuousScan(bIntensity, bMultiEcho) != UrgLidarResult.RET_SUCCESS)
                return false;

            status = LiDAR3D_STATUS.LiDAR3D_STATUS_CMD;
            frames = points = 0;
            bAbort = false;
            scanThread = new Thread(new ThreadStart(Scan));
            // A background thread, so an unfinished scan does not keep the process alive.
            scanThread.IsBackground = true;
            scanThread.Start();
            return true;
        }

        /// <summary>
        /// 急停：立即停止转台，结束扫描，雷达回到空闲。
        /// </summary>
        public void AbortScan()
        {
            // The flag is set first and the stage stopped, so the scan loop leaves its wait. Join
            // then waits for the thread's cleanup: remaining frames, laser off, output closed.
            bAbort = true;
            pmc.AbortMove();
            if (scanThread != null)
                scanThread.Join();
            scanThread = null;
        }

        #endregion

        #region 扫描线程

        private void Scan()
        {
            for (int i = 0; i < cmd_list.Count && !bAbort; i++)
            {
                cmd_index = i;
                double[] cmd = cmd_list[i];
                status = LiDAR3D_STATUS.LiDAR3D_STATUS_CMD;
                RotaryStageResult res;
                // A mode of 0 selects an absolute target. Both calls take the speed first, then
                // the angle.
                if (cmd[2] == 0)
                    res = pmc.StartMoveTo(cmd[1], cmd[0], out double ts);
                else
                    res = pmc.StartMoveAngle(cmd[1], cmd[0], out double ts);

                // 等待转台的 OnMove 线程开始并结束这次运动，期间读取转台位置已记录到的雷达帧
                status = LiDAR3D_STATUS.LiDAR3D_STATUS_SCANNING;
                bool started = false;
                // If the move fails to start, the wait is skipped and the loop goes on to the next
                // command.
                while (res == RotaryStageResult.RET_SUCCESS && !bAbort)
                {
                    // Reads only frames timestamped up to the stage's latest position time.
                    ReadFrames(pmc.timestamp_PmcPos);
                    // The loop first waits to see motion start, then waits for it to stop, so a
                    // move whose status has not yet turned on is not taken as finished.
                    bool moving = pmc.move_status > RsMotionStatus.MOT_HALT;
                    if (started && !moving)
                        break;
                    started |= moving;
                    Thread.Sleep(10);
                }
            }

            status = LiDAR3D_STATUS.LiDAR3D_STATUS_DONE;
            if (bAbort)
                pmc.AbortMove();    // 急停时可能刚发出的运动指令
            // double.MaxValue drains every frame still buffered.
            ReadFrames(double.MaxValue);
            lidar.SwitchLaserOff();
            CloseOutput();
            // Tracks are saved only when writing to a file, as <prefix>_tracks.txt.
            if (save_name != null)
                pmc.SaveTracks(save_name + "_tracks.txt");
            cmd_index = -1;
            // Idle is set last, after the laser and output are handled; LidarStatus,
            // InitDataSource, SetCommands and StartScan all test for it.
            status = LiDAR3D_STATUS.LiDAR3D_STATUS_IDLE;
        }

        /// <summary>
        /// 读出时刻不晚于 until 的雷达帧，按帧时刻的转台角度转为3D点并输出。
        /// </summary>
        private void ReadFrames(double until)
        {
            // Stops at the first unread frame whose timestamp is later than until and leaves it
            // for a later call.
            while (lidar.LidarDataReady && lidar.LidarDataTsUnread <= until)
            {
                lidar.ReadLidarData(out double[] data, out double ts, out int ts_lidar, out int pnt_size, out int pnt_total);
                // p is the stage angle in radians at the frame's timestamp.
                double p = pmc.EstimateAngle(ts) * Math.PI / 180;
                for (int i = 0; i < pnt_total; i++)
                {
                    // Each point takes pnt_size values: distance first, then intensity at the next
                    // slot when bIntensity is set.
                    double r = data[i * pnt_size];
                    // Out-of-range points are skipped before points++, so they are not counted.
                    if (r < lidar.DistMin || r > lidar.DistMax)
                        continue;
                    double t = lidar.ScanAngleDeg[i] * Math.PI / 180;
                    // t tilts the point within the scan plane, and p turns that plane about z. For
                    // example, r=1000, t=30°, p=90° gives x≈0, y≈866, z=500.
                    double x = r * Math.Cos(t) * Math.Cos(p);
                    double y = r * Math.Cos(t) * Math.Sin(p);
                    double z = r * Math.Sin(t);
                    string line;
                    if (bIntensity)
                        line = string.Format("{0}, {1}, {2}, {3}", x, y, z, data[i * pnt_size + 1]);
                    else
                        line = string.Format("{0}, {1}, {2}", x, y, z);
                    try
                    {
                        if (output != null) output.WriteLine(line);
                    }
                    catch (IOException)
                    {
                        // After a write error the output is null, so the rest of the scan still
                        // counts points but writes none.
                        CloseOutput();    // 3D显示程序已断开
                    }
                    points++;
                }
                frames++;
                last_angle = p * 180 / Math.PI;
            }
        }

        private void CloseOutput()
        {
            try
            {
                // Close can throw IOException when the display socket has dropped; output is set
                // to null either way.
                if (output != null) output.Close();
            }
            catch (IOException)
            { }
            output = null;
        }

        #endregion

        #region 事件方法

        /// <summary>
        /// 连接或断开激光雷达。地址为IP地址时走网络，否则为COM口。
        /// </summary>
        internal UrgLidarResult SwitchLidarConnection()
        {
            if (lidar.CurrentConnectType > 0)
            {
                lidar.CloseConnection();
                return UrgLidarResult.RET_SUCCESS;
            }
            // An IP address selects the network, with the port text passed as given. Anything else
            // is taken as a COM port name with a baud rate.
            if (IPAddress.TryParse(textLidarAddr.Text, out _))
                return lidar.OpenNetwork(textLidarAddr.Text, textLidarPort.Text);
            // Port text that does not parse leaves baud at 0.
            int.TryParse(textLidarPort.Text, out int baud);
            return lidar.OpenComport(textLidarAddr.Text, baud);
        }

        /// <summary>
        /// 连接并初始化转台，或断开。地址为IP地址时走网络DTU，否则为COM口。
        /// </summary>
        internal RotaryStageResult SwitchStageConnection()
        {
            if (pmc.connect_type > 0)
            {
                pmc.CloseConnection();
                return RotaryStageResult.RET_SUCCESS;
            }
            RotaryStageResult res;
            if (IPAddress.TryParse(textStageAddr.Text, out _))
                res = pmc.OpenNetwork(textStageAddr.Text, textStagePort.Text, 9600);    // DTU 串口侧的波特率
            else
            {
                int.TryParse(textStagePort.Text, out int baud);
                res = pmc.OpenComport(textStageAddr.Text, baud);
            }
            if (res == RotaryStageResult.RET_SUCCESS)
            {
                // Address text that does not parse gives address 0.
                byte.TryParse(textPmcAddr.Text, out byte address);
                res = pmc.InitPmc(address);
            }
            // A failure in either the open or InitPmc closes the connection again.
            if (res != RotaryStageResult.RET_SUCCESS)
                pmc.CloseConnection();
            return res;
        }

        private void btnLidarConnect_Click(object sender, EventArgs e)
        {
            UrgLidarResult res = SwitchLidarConnection();
            // The button text follows the connection state after the switch, even when the switch
            // failed.
            btnLidarConnect.Text = lidar.CurrentConnectType > 0 ? "断开" : "连接";
            if (res != UrgLidarResult.RET_SUCCESS)
                MessageBox.Show(res.ToString(), "Error");
        }

        private void btnStageConnect_Click(object sender, EventArgs e)
        {
            RotaryStageResult res = SwitchStageConnection();
            btnStageConnect.Text = pmc.connect_type > 0 ? "断开" : "连接";
            if (res != RotaryStageResult.RET_SUCCESS)
                MessageBox.Show(res.ToString(), "Error");
        }

        private void commMon_Paint(object sender, PaintEventArgs e)
        {
            string s = string.Format("雷达帧数: {0}\n点数: {1}\n转台角度: {2:F2}°", frames, points, last_angle);
            e.Graphics.DrawString(s, Font, Brushes.Black, 4, 4);
        }

        #endregion
    }
}
