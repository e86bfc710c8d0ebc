using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Ports;                      // For serial ports
using System.Net.Sockets;
using System.Net;
using System.Diagnostics;


namespace UrgLidar
{
    public class UrgLidarComm
    {
        #region Definitions
        /// <summary>
        /// Lidar time is a 4-character, 24-bit counter (see CharacterDecode), so it repeats every
        /// 0x1000000 = 16,777,216 ticks. The clock fitting below expects one tick to be close to
        /// one host millisecond.
        /// </summary>
        internal const int MAX_LIDAR_TIME = 0x1000000;
        public int IOtimeout_ms { get; private set; } = 100;
        public double IOtime_avg { get; private set; } = 0;
        // UrgLidar information parameters
        //
        public string UrgModel { get; private set; } = "";      // Type of Lidar
        public string UrgSN { get; private set; } = "";         // SN of Lidar
        public string UrgFirmwareVersion { get; private set; } = ""; // version of firmware
        public double ScanInterval { get; private set; } = 100; // scan speed in (range: 30ms~400ms)
        public double DistMin { get; private set; } = 0;        // minimum measurable distance in meter
        public double DistMax { get; private set; } = 0;        // maximum measurable distance in meter
        public double DegPerStep { get; private set; } = 0;     // degree (unit: (360/RoundScanPoints) ~ 360 degree)
        public int StepMin { get; private set; } = 0;           // scannable minimum step number
        public int StepMax { get; private set; } = 0;           // scannable maximum step number
        public int StepFront { get; private set; } = 0;         // the front step number
        public double K_Lidar2Host = 1;                 // C# = K_Lidar2Host * Lidar + timestamp_offset
        public double HostTime0 = 0;                  // C# time when "Lidar time" = 0
        public int LidarTime0 = 0;                    // Lidar time offset
        internal double HostTime_init = 0;              // the initial value of HostTime0
        internal int LidarTime_init = 0;                // the initial value of LidarTime0
        private double SW2ms = 1000.0 / Stopwatch.Frequency;    // Time scale (Stopwatch ticks to ms)
        //
        #endregion

        #region Lidar Comm. & Data Decode
        //
        public UrgLidarComm() 
        {
            ComConnection = new SerialPort();
            TcpConnection = new TcpClient();
            bReading = false;
            CommTag = 0;
            frameBuf = new byte[FRAME_SIZE];
            rcvBuf = new byte[RCVBUF_SIZE];
            head_rcvBuf = tail_rcvBuf = 0;
            LidarDataBuf = new double[PACKETBUF_SIZE][];
            LidarDataTimestamp = new double[PACKETBUF_SIZE];
            LidarTime = new int[PACKETBUF_SIZE];
            tail_packBuf = head_packBuf = 0;
        }
        ~UrgLidarComm()
        {
            SwitchIdleMode();
            CloseConnection();
        }
        //
        //
        public UrgLidarResult OpenNetwork(string ip = "192.168.0.10", string port = "10940", int timeout_ms = 100)
        {
            // Open the Network Connection to a Lidar
            if (CurrentConnectType > 0) return UrgLidarResult.RET_REOPEN_CANCEL;
            IOtimeout_ms = timeout_ms;
            System.Net.IPAddress server_ip;
            int server_port;
            try
            {
                server_ip = System.Net.IPAddress.Parse(ip);
                server_port = int.Parse(port);
            }
            catch (Exception)
            {
                return UrgLidarResult.RET_INVALID_ARGUMENT;
            }
            // Ping detection
            try
            {
                // A 100 ms ping must succeed before any TCP connect is tried; a failed ping
                // returns RET_NET_PING_FAIL.
                int ping_timeout = 100;
                System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();
                System.Net.NetworkInformation.PingReply reply = pingSender.Send(server_ip, ping_timeout);
                if (reply.Status != System.Net.NetworkInformation.IPStatus.Success) return UrgLidarResult.RET_NET_PING_FAIL;
                //
                CurrentConnectType = 2;
                TcpConnection = new TcpClient();
                TcpConnection.ReceiveBufferSize = TCPBUF_SIZE;
                TcpConnection.NoDelay = true;
                TcpConnection.Connect(server_ip, server_port);
                NetStream = TcpConnection.GetStream();  // to transfer the data, a network stream object is needed.
                NetStream.WriteTimeout = IOtimeout_ms;  // writing time out
            }
            catch (Exception)
            {
                CloseConnection();
                return UrgLidarResult.RET_NET_CONNECT_FAIL;
            }
            bReading = false;
            UrgLidarResult res = InitializeLidar();
            if (res != UrgLidarResult.RET_SUCCESS)
            {
                CloseConnection();
                return res;
            }
            //
            sensorip_comport = server_ip.ToString();
            sensorport_combaud = server_port;
            //
            return UrgLidarResult.RET_SUCCESS;
        }
        public UrgLidarResult OpenComport(string comp, int baud = 115200, int timeout_ms = 100)
        {
            // Open the COM port of a Lidar
            if (CurrentConnectType > 0) return UrgLidarResult.RET_REOPEN_CANCEL;
            //
            CurrentConnectType = 1;
            IOtimeout_ms = timeout_ms;
            try
            {
                ComConnection = new SerialPort();
                ComConnection.PortName = comp;
                ComConnection.BaudRate = baud;
                ComConnection.WriteTimeout = IOtimeout_ms;
                ComConnection.Open();
            }
            catch (Exception)
            {
                CloseConnection();
                return UrgLidarResult.RET_COMP_OPEN_FAIL;
            }
            bReading = false;
            UrgLidarResult res = InitializeLidar();
            if (res != UrgLidarResult.RET_SUCCESS)
            {
                CloseConnection();
                return res;
            }
            //
            sensorip_comport = comp;
            sensorport_combaud = baud;
            //
            return UrgLidarResult.RET_SUCCESS;
        }
        //
        public void CloseConnection()
        {
            // SwitchLaserOff only talks to the device while the laser is on or scanning. A fresh
            // TcpClient replaces the closed one, so later Connected checks see an unconnected
            // client.
            SwitchLaserOff();
            ////
            try
            {
                if (TcpConnection != null)
                {
                    TcpConnection.Close();
                    TcpConnection = new TcpClient();
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (ComConnection != null && ComConnection.IsOpen) ComConnection.Close();
            }
            catch (Exception)
            {
            }
            CurrentConnectType = 0;
            LidarCurrentStatus = UrgLidarStatus.STATUS_IDLE;
            // Both rings and DatumSize are cleared so a later connection starts with empty
            // buffers.
            head_rcvBuf = tail_rcvBuf = 0;
            tail_packBuf = head_packBuf = 0;
            DatumSize = 0;
        }
        //
        internal UrgLidarResult InitializeLidar()
        {
            SwitchIdleMode();
            head_rcvBuf = tail_rcvBuf = 0;
            tail_packBuf = head_packBuf = 0;
            DatumSize = 0;
            //
            // Obtain basic information of a Lidar
            UrgLidarResult res = UrgGetLidarParams(out string model, out int distmin, out int distmax, out int roundpnts, out int stepmin, out int stepmax, out int stepfront, out int idle_rpm);
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            // Any missing PP field stays at -1 and fails here, as do zero counts that are divided
            // by below. The steps must satisfy 0 <= StepMin <= StepFront <= StepMax.
            if (distmin <= 0 || distmax <= 0 || roundpnts <= 0 || idle_rpm <= 0 || stepmin < 0 || stepfront < stepmin || stepmax < stepfront) return UrgLidarResult.RET_DECODE_SHORT;
            UrgModel = model;
            DistMin = 0.001 * distmin;
            DistMax = 0.001 * distmax;
            // Example: 1440 points per round gives 0.25° per step, and 600 rpm gives ScanInterval
            // = 100 ms. DistMin and DistMax convert mm to m.
            DegPerStep = 360.0 / roundpnts;
            StepMin = stepmin;
            StepMax = stepmax;
            StepFront = stepfront;
            ScanInterval = 60000.0 / idle_rpm;
            ScanAngleDeg = new double[StepTotal];
            // ScanAngleDeg[0] belongs to StepMin, and angles are measured from StepFront. With
            // StepMin 0, StepFront 540 and 0.25° per step, index 0 is -135°.
            for (int i = StepMin; i <= StepMax; i++) ScanAngleDeg[i- StepMin] = DegPerStep * (i - StepFront);
            //
            res = UrgGetFirmwareInfo(out string sn, out string firmware_version, out string vendor, out string product, out string protocol);
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            UrgSN = sn;
            UrgFirmwareVersion = firmware_version;
            //
            K_Lidar2Host = 1;
            //
            //// Test time syncronization
            SwitchTimeMode(true);
            // This first sync stores HostTime_init and LidarTime_init, the reference
            // SynchronizeLidarClockTime later measures drift against. K_Lidar2Host is reset to 1
            // just before it.
            res = SynchronizeLidarTime(out int timet_Lidar, out double timet_host);
            SwitchTimeMode(false);
            //
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            HostTime_init = timet_host;
            LidarTime_init = timet_Lidar;
            //
            TestIOTime(3);
            return UrgLidarResult.RET_SUCCESS;
        }
        /// <summary>
        /// This averages the round trip in host ms, from just before the TM1 write to the reply,
        /// over test_times queries. It needs IDLE and returns -1 otherwise or when TM mode cannot
        /// be entered. A test_times of 0 gives 0/0, which is NaN.
        /// </summary>
        public double TestIOTime(int test_times)
        {
            if (LidarCurrentStatus != UrgLidarStatus.STATUS_IDLE) return -1; 
            UrgLidarResult res = SwitchTimeMode(true);
            if (res != UrgLidarResult.RET_SUCCESS) return -1;
            double[] dt = new double[test_times];
            double avg_dt = 0;
            double t0_s, t0_r;
            for (int i = 0; i < test_times; i++)
            {
                res = UrgGetTime(out int lidar_time, out t0_s, out t0_r, out double tr);
                dt[i] = tr - t0_s;
                avg_dt += dt[i];
            }
            avg_dt /= test_times;
            IOtime_avg = avg_dt;
            res = SwitchTimeMode(false);
            LidarCurrentStatus = UrgLidarStatus.STATUS_IDLE;
            return IOtime_avg;
        }
        //
        // When scanning is going on, do not call this function.
        //
        public int CurrentConnectType
        {
            // Reading this property has a side effect: a closed TCP client or serial port drops
            // the stored type to 0, which in turn makes LidarCurrentStatus report OFFLINE.
            get
            {
                // If the connection has broken in the middle
                if ((_connect_status == 2 && !TcpConnection.Connected) ||
                    (_connect_status == 1 && !ComConnection.IsOpen)) _connect_status = 0;
                return _connect_status;
            }
            private set { _connect_status = value; }
        }
        private int _connect_status = 0;            // 0: not connected, 1: Com Port Opened, 2: Network opened
        //
        public string sensorip_comport { get; private set; }
        public int sensorport_combaud { get; private set; }
        // 
        public int StepTotal 
        {
            get { return StepMax - StepMin + 1; }
        } // Total step point
        public double[] ScanAngleDeg { get; private set; }       // the mechanical angle of scanning points in degree unit
       //
        public UrgLidarResult GetLidarTime(out int Lidar_time, out double host_time, out double io_time)
        {
            // This requires TM mode, which GetTime checks. On failure the last synchronised pair
            // is returned and io_time is -1.
            UrgLidarResult res = GetTime(out Lidar_time, out double tt0, out host_time, out double ttr);
            if (res != UrgLidarResult.RET_SUCCESS)
            {
                io_time = -1;
                host_time = HostTime0;
                Lidar_time = LidarTime0;
                return res;
            }
            host_time = host_time;
            io_time = ttr - host_time;
            //
            return UrgLidarResult.RET_SUCCESS;
        }
        public UrgLidarResult SynchronizeLidarTime(out int Lidar_time, out double host_time)
        {
            UrgLidarResult res = GetLidarTime(out Lidar_time, out host_time, out double io_time);
            if (res == UrgLidarResult.RET_SUCCESS)
            {
                LidarTime0 = Lidar_time;
                HostTime0 = host_time;
            }
            return res;
        }
        public UrgLidarResult SynchronizeLidarClockTime(out int Lidar_time, out double host_time)
        {
            UrgLidarResult res = SynchronizeLidarTime(out Lidar_time, out host_time);
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            // dHost is host ms since the first sync. t_clock estimates how many full Lidar counter
            // wraps have passed, and the ±10% check adds or removes one wrap when that estimate is
            // off by one. Example: dHost = 20,000,000, t_clock = 1 and a Lidar delta of 3,222,700
            // give dLidar = 19,999,916 and K_Lidar2Host ≈ 1.0000042.
            double dHost = HostTime0 - HostTime_init;
            int t_clock = (int)Math.Floor(dHost / MAX_LIDAR_TIME);
            double dLidar = LidarTime0 - LidarTime_init + MAX_LIDAR_TIME * t_clock;
            if (dLidar < dHost * 0.9) dLidar += MAX_LIDAR_TIME;
            else if (dLidar > dHost * 1.1) dLidar -= MAX_LIDAR_TIME;
            K_Lidar2Host = dHost / dLidar;
            //
            return UrgLidarResult.RET_SUCCESS;
        }
        public double LocalizeLidarTime(int Lidar_time, double ref_hosttime = -1)
        {
            // This is a linear map from Lidar ticks to host ms, then a shift by whole counter
            // periods (Tmax, in host ms) so the result lies near ref_hosttime. % on doubles keeps
            // the dividend's sign, so only a positive remainder above Tmax/2 is pulled back. The
            // result therefore lies in [ref - Tmax/2, ref + Tmax). A reference of zero or less
            // means the current Stopwatch time is used.
            double t_host = HostTime0 + K_Lidar2Host * (Lidar_time - LidarTime0);
            if (ref_hosttime <= 0) ref_hosttime = SW2ms * Stopwatch.GetTimestamp();
            double Tmax = K_Lidar2Host * MAX_LIDAR_TIME;
            double dT = (ref_hosttime - t_host) % Tmax;
            if (dT > Tmax / 2) dT -= Tmax;
            t_host = ref_hosttime - dT;
            return t_host;
        }
        // 
        public UrgLidarStatus LidarCurrentStatus
        {
            get
            {
                // While disconnected, OFFLINE is reported, but the stored state is reset to IDLE
                // so a later connection starts idle.
                if (CurrentConnectType == 0) 
                {
                    _LidarCurrentStatus = UrgLidarStatus.STATUS_IDLE;
                    return UrgLidarStatus.STATUS_OFFLINE;
                }
                else return _LidarCurrentStatus;
            }
            private set { _LidarCurrentStatus = value; }
        }
        private UrgLidarStatus _LidarCurrentStatus;
        public int DatumSize { get; private set; }
        public bool LidarDataReady
        {
            get
            {
                return (head_packBuf != tail_packBuf);
            }
        }
        public double LidarDataTsUnread
        {
            get { return LidarDataTimestamp[head_packBuf]; }
        }
        public static int LidarDataBufferSize
        {
            get { return PACKETBUF_SIZE; }
        }
        /// <summary>
        /// With nothing unread, head does not move and the last slot is returned again, so check
        /// LidarDataReady first. data is the ring slot itself, which ReceiveData writes into again
        /// once the ring comes round.
        /// </summary>
        public void ReadLidarData(out double[] data, out double ts, out int ts_Lidar, out int pnt_size, out int pnt_total)
        {
            pnt_size = DatumSize;
            pnt_total = StepTotal;
            ts = LidarDataTimestamp[head_packBuf];
            ts_Lidar = LidarTime[head_packBuf];
            data = LidarDataBuf[head_packBuf];
            if (head_packBuf != tail_packBuf) head_packBuf = (head_packBuf + 1) % PACKETBUF_SIZE; 
            else { }
        }
        //
        //
        public void Reset()
        {
            // RS is sent while the state is held at TRANSIENT, and the clock is then
            // re-synchronised through TM mode. The result codes of these steps are not returned.
            LidarCurrentStatus = UrgLidarStatus.STATUS_TRANSIENT;
            Thread.Sleep(100);
            UrgReset();
            LidarCurrentStatus = UrgLidarStatus.STATUS_IDLE;
            Thread.Sleep(100);
            UrgLidarResult res = SwitchTimeMode(true);
            res = SynchronizeLidarTime(out int lidar_time, out double host_time);
            res = SwitchTimeMode(false);//
        }
        /// <summary>
        /// TM2 is tried first; if that fails, QT is sent after a 100 ms pause. The state is IDLE
        /// afterwards whatever the replies were.
        /// </summary>
        public void SwitchIdleMode()
        {
            // Stop measurement
            UrgLidarResult res = UrgGetTime(false);
            if (res != UrgLidarResult.RET_SUCCESS)
            {
                LidarCurrentStatus = UrgLidarStatus.STATUS_TRANSIENT;
                Thread.Sleep(100);
                UrgStopMeasurement();
            }
            LidarCurrentStatus = UrgLidarStatus.STATUS_IDLE;
        }
        /// <summary>
        /// Only IDLE→TM (TM0) and TM→IDLE (TM2) are allowed. Any other request returns
        /// RET_LIDARSTATUS_BAD without sending anything.
        /// </summary>
        public UrgLidarResult SwitchTimeMode(bool mode_on)
        {
            if (mode_on)
            {
                if (LidarCurrentStatus == UrgLidarStatus.STATUS_IDLE)
                {
                    UrgLidarResult res = UrgGetTime(true);
                    if (res == UrgLidarResult.RET_SUCCESS) LidarCurrentStatus = UrgLidarStatus.STATUS_TM_MODE;
                    return res;
                }
            }
            else
            {
                if(LidarCurrentStatus == UrgLidarStatus.STATUS_TM_MODE)
                {
                    UrgLidarResult nres = UrgGetTime(false);
                    if (nres == UrgLidarResult.RET_SUCCESS) LidarCurrentStatus = UrgLidarStatus.STATUS_IDLE;
                    return nres;
                }
            }
            return UrgLidarResult.RET_LIDARSTATUS_BAD;
        }
        public UrgLidarResult GetTime(out int Lidar_time, out double ts_0, out double ts_sent, out double ts_received)
        {
            Lidar_time = 0;
            ts_received = ts_sent = ts_0 = -1;
            if (LidarCurrentStatus != UrgLidarStatus.STATUS_TM_MODE) return UrgLidarResult.RET_LIDARSTATUS_BAD;
            return UrgGetTime(out Lidar_time, out ts_0, out ts_sent, out ts_received);
        }
        /// <summary>
        /// This is valid from IDLE or from TM mode, which is left first. On success a 30 ms pause
        /// comes before the state is marked LASER_ON; on failure the state goes back to IDLE.
        /// </summary>
        public UrgLidarResult SwitchLaserOn()
        {
            if (LidarCurrentStatus == UrgLidarStatus.STATUS_TM_MODE) SwitchTimeMode(false);
            else if(LidarCurrentStatus != UrgLidarStatus.STATUS_IDLE) return UrgLidarResult.RET_LIDARSTATUS_BAD;
            LidarCurrentStatus = UrgLidarStatus.STATUS_TRANSIENT;
            UrgLidarResult res = UrgStartMeasurement();
            if (res != UrgLidarResult.RET_SUCCESS) LidarCurrentStatus = UrgLidarStatus.STATUS_IDLE;
            else
            {
                Thread.Sleep(30);
                LidarCurrentStatus = UrgLidarStatus.STATUS_LASER_ON;
            }
            return res;
        }
        /// <summary>
        /// Setting TRANSIENT ends the ReceiveData loop, and the 100 ms pause gives it time to exit
        /// before QT is written. Unless the laser is on or scanning, this returns
        /// RET_LIDARSTATUS_BAD without any I/O.
        /// </summary>
        public UrgLidarResult SwitchLaserOff()
        {
            if (LidarCurrentStatus != UrgLidarStatus.STATUS_CONT_SCANNING &&
                LidarCurrentStatus != UrgLidarStatus.STATUS_LASER_ON) return UrgLidarResult.RET_LIDARSTATUS_BAD;
            LidarCurrentStatus = UrgLidarStatus.STATUS_TRANSIENT;
            Thread.Sleep(100);//
            UrgLidarResult res = UrgStopMeasurement();
            LidarCurrentStatus = UrgLidarStatus.STATUS_IDLE;
            return res;
        }

        /// <summary>
        /// pnt_size is the number of values per step: 1, 2 with intensity, 3 for multi-echo, and 6
        /// for both. data must hold StepTotal * pnt_size values. This is valid only in LASER_ON.
        /// </summary>
        public UrgLidarResult AcquireData(bool intensity, bool multiecho, double[] data, out double ts, out int ts_Lidar, out int pnt_size, out int step_total)
        {
            ts = ts_Lidar = 0;
            step_total = StepTotal;
            pnt_size = 1;
            if(intensity) pnt_size = 2;
            if(multiecho) pnt_size *= 3;
            if (LidarCurrentStatus != UrgLidarStatus.STATUS_LASER_ON)
            {
                return UrgLidarResult.RET_LIDARSTATUS_BAD;
            }
            int data_length;
            UrgLidarResult res = UrgAcquireData(StepMin, StepMax, intensity, multiecho, data, out ts_Lidar, out data_length);
            ts = LocalizeLidarTime(ts_Lidar);
            ////
            return res;
        }

        /// <summary>
        /// Time sync runs in TM mode first, and TM is left before the MD/ME/ND/NE command is sent.
        /// On success the packet buffers are reallocated for StepTotal * DatumSize values,
        /// timestamps are preset to now, both rings are emptied, and the receiving thread is
        /// started.
        /// </summary>
        public UrgLidarResult StartContinuousScan(bool intensity, bool multiecho)
        {
            if (LidarCurrentStatus == UrgLidarStatus.STATUS_IDLE) SwitchTimeMode(true);
            if(LidarCurrentStatus != UrgLidarStatus.STATUS_TM_MODE) return UrgLidarResult.RET_LIDARSTATUS_BAD;
            UrgLidarResult res = SynchronizeLidarTime(out int itime, out double ttime);
            SwitchTimeMode(false);
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            LidarCurrentStatus = UrgLidarStatus.STATUS_TRANSIENT;
            //
            res = UrgAcquireContinuous(StepMin, StepMax, intensity, multiecho);
            ////
            if (res != UrgLidarResult.RET_SUCCESS)
            {
                LidarCurrentStatus = UrgLidarStatus.STATUS_IDLE;
                return res;
            }
            ////
            Thread.Sleep(100);//
            LidarCurrentStatus = UrgLidarStatus.STATUS_CONT_SCANNING;
            DatumSize = 1;
            if (intensity) DatumSize *= 2;
            if (multiecho) DatumSize *= 3;
            int datasize = StepTotal * DatumSize;
            for (int i = 0; i < PACKETBUF_SIZE; i++)
            {
                LidarDataBuf[i] = new double[datasize];
                LidarDataTimestamp[i] = SW2ms * Stopwatch.GetTimestamp();
            }
            head_rcvBuf = tail_rcvBuf = 0;
            head_packBuf = tail_packBuf = 0;
            Thread myDataReceiveThread = new Thread(new ThreadStart(ReceiveData));      //
            myDataReceiveThread.Priority = System.Threading.ThreadPriority.AboveNormal;
            myDataReceiveThread.Start();
            return UrgLidarResult.RET_SUCCESS;
        }
        /// <summary>
        /// This runs on its own thread until the status leaves CONT_SCANNING. DatumSize gives the
        /// mode: 1 is distance, 2 adds intensity, 3 is multi-echo, and 6 is multi-echo with
        /// intensity.
        /// </summary>
        private void ReceiveData() 
        {
            UrgLidarResult res;
            int ts, data_length;
            bool multiple = (DatumSize >= 3);
            bool intensity = (DatumSize == 2 || DatumSize == 6);
            int datasize = StepTotal * DatumSize;
            //
            while (LidarCurrentStatus == UrgLidarStatus.STATUS_CONT_SCANNING)
            {
                // This loop shares the link with UrgSendCmd through bReading. While a command is
                // in flight it backs off 1 ms at a time.
                lock (ReadingLock)
                {
                    if (bReading)
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    bReading = true;
                }
                res = ReadPacket(out string msg_reply, out string reply_status, out byte[] reply, out double trev);
                bReading = false;
                ////
                if(res == UrgLidarResult.RET_REPLY_NOPACKET)
                {
                    // No complete packet has arrived yet, so it waits one scan interval before
                    // polling again.
                    Thread.Sleep((int)ScanInterval);
                    continue;
                }
                ////
                if (res != UrgLidarResult.RET_SUCCESS || (reply_status != "00" && reply_status != "99")) continue;
                string strCommand = msg_reply.Substring(0, 2);
                int p_head = tail_packBuf;
                if (multiple)
                {
                    if (intensity && strCommand == "NE") 
                        res = DecodeLidarMultiDistanceIntensity(reply, LidarDataBuf[p_head], out ts, out data_length);
                    else if (!intensity && strCommand == "ND") res = DecodeLidarMultiDistance(reply, LidarDataBuf[p_head], out ts, out data_length);
                    else continue; // not decodable under this measurement mode
                }
                else
                {
                    if ((intensity && strCommand == "ME") || (!intensity && strCommand == "MD"))
                        res = DecodeLidarData(reply, LidarDataBuf[p_head], out ts, out data_length);
                    else continue; // not decodable under this measurement mode
                }
                // A failed or short decode leaves tail where it was, so the next scan overwrites
                // that slot.
                if (res != UrgLidarResult.RET_SUCCESS || data_length < datasize) 
                    continue;
                LidarTime[p_head] = ts;
                LidarDataTimestamp[p_head] = LocalizeLidarTime(ts);
                // The packet ring never fills. When tail catches head, the oldest unread scan is
                // dropped, leaving at most PACKETBUF_SIZE - 1 unread.
                tail_packBuf = (tail_packBuf + 1) % PACKETBUF_SIZE;
                if (head_packBuf == tail_packBuf) head_packBuf = (head_packBuf + 1) % PACKETBUF_SIZE;
                //
            }
        }

        #endregion

        #region URG Command & Serial Functions
        # region URG Command Functions
        private bool bReading;
        private readonly object ReadingLock = new object();
        public UrgLidarResult UrgStartMeasurement() 
        {
            UrgLidarResult res = UrgSendCmd("BM\n", out string reply_status, out byte[] reply, out double ts_0, out double ts_sent, out double trev );
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            if (reply_status != "00" && reply_status != "99") return UrgLidarResult.RET_REPLY_STATUS_ERROR;
            return UrgLidarResult.RET_SUCCESS;
        }
        public UrgLidarResult UrgStopMeasurement()
        {
            UrgLidarResult res = UrgSendCmd("QT\n", out string reply_status, out byte[] reply, out double ts_0, out double ts_sent, out double trev);
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            if (reply_status != "00" && reply_status != "99") return UrgLidarResult.RET_REPLY_STATUS_ERROR;
            return UrgLidarResult.RET_SUCCESS;
        }
        public UrgLidarResult UrgReset()
        {
            UrgLidarResult res = UrgSendCmd("RS\n", out string reply_status, out byte[] reply, out double ts_0, out double ts_sent, out double trev);
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            if (reply_status != "00" && reply_status != "99") return UrgLidarResult.RET_REPLY_STATUS_ERROR;
            return UrgLidarResult.RET_SUCCESS;
        }
        public UrgLidarResult UrgAcquireData(int step1, int step2, bool intensity, bool multiecho, double[] Lidar_data, out int ts,
            out int data_length)
        {
            ts = data_length = 0;
            string request = "GD";
            if (multiecho)
            {
                request = "HD";
                if (intensity) request = "HE";
            }
            else
            {
                if (intensity) request = "GE";
            }
            // Example: steps 0 to 1080 without intensity give "GD0000108000\n". Steps must fit in
            // four digits.
            request += string.Format("{0:D4}{1:D4}00\n", step1, step2);
            //
            UrgLidarResult res = UrgSendCmd(request, out string reply_status, out byte[] reply, out double ts_0, out double ts_sent, out double trev);
            ////
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            if (reply_status != "00" && reply_status != "99") return UrgLidarResult.RET_REPLY_STATUS_ERROR;
            ////
            if (multiecho)
            {
                if (intensity) res = DecodeLidarMultiDistanceIntensity(reply, Lidar_data, out ts, out data_length);
                else res = DecodeLidarMultiDistance(reply, Lidar_data, out ts, out data_length);
            }
            else
            {
                res = DecodeLidarData(reply, Lidar_data, out ts, out data_length);
            }
            return res;
        }
        public UrgLidarResult UrgAcquireContinuous(int step1, int step2, bool intensity, bool multiecho)
        {
            string request;
            if (!multiecho)
            {
                if (!intensity) request = "MD";
                else            request = "ME";
            }
            else
            {
                if (!intensity) request = "ND";
                else            request = "NE";
            }
            // This uses the same step format as UrgAcquireData with five trailing zeros, for
            // example "MD0000108000000\n".
            request += string.Format("{0:D4}{1:D4}00000\n", step1, step2);
            //
            UrgLidarResult res = UrgSendCmd(request, out string reply_status, out byte[] reply, out double ts_0, out double ts_sent, out double trev);
            ////
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            if (reply_status != "00" && reply_status != "99") return UrgLidarResult.RET_REPLY_STATUS_ERROR;
            //
            ////
            return res;
        }
        //
        public UrgLidarResult UrgGetTime(bool mode_on)
        {
            string request = "TM2\n";
            if (mode_on) request = "TM0\n";
            UrgLidarResult res = UrgSendCmd(request, out string reply_status, out byte[] reply, out double ts_0, out double ts_sent, out double trev);
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            if (reply_status != "00" && reply_status != "99") return UrgLidarResult.RET_REPLY_STATUS_ERROR;
            return UrgLidarResult.RET_SUCCESS;
        }

        public UrgLidarResult UrgGetTime(out int Lidar_time, out double ts_0, out double ts_sent, out double ts_received)
        {
            Lidar_time = 0;
            string request = "TM1\n";
            UrgLidarResult res = UrgSendCmd(request, out string reply_status, out byte[] reply, out ts_0, out ts_sent, out ts_received);
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            if (reply_status != "00" && reply_status != "99") return UrgLidarResult.RET_REPLY_STATUS_ERROR;
            // The reply must hold 4 time characters plus a checksum. The time is the 24-bit
            // counter described at MAX_LIDAR_TIME.
            if (reply.Length < 7 || CheckSum(reply, 0, 4) != UrgLidarResult.RET_SUCCESS) return UrgLidarResult.RET_CHECKSUM_ERROR;
            Lidar_time = CharacterDecode(reply, 0, 4);
            return UrgLidarResult.RET_SUCCESS;
        }

        public UrgLidarResult UrgGetLidarParams(out string model, out int dist_min, out int dist_max,
            out int round_pnts, out int step_min, out int step_max, out int step_front, out int scan_rpm)
        {
            model = "";
            dist_min = dist_max = round_pnts = scan_rpm = step_min = step_max = step_front = -1;
            //
            UrgLidarResult res = UrgSendCmd("PP\n", out string reply_status, out var reply, out double ts_0, out double ts_sent, out double trev);
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            if (reply_status != "00" && reply_status != "99") return UrgLidarResult.RET_REPLY_STATUS_ERROR;
            ////
            //// find parameters
            string str = Encoding.ASCII.GetString(reply, 0, reply.Length);
            char[] Delimiter = { '\n' };
            string[] strInfos = str.Split(Delimiter, StringSplitOptions.RemoveEmptyEntries);

            string strInfo;
            for (int i = 0; i < strInfos.Length; i++)
            {
                strInfo = strInfos[i];
                // Each line is a 4-letter key, a separator, the value and two trailing characters,
                // and Substring(5, Length - 7) keeps only the value. For example, a line
                // "DMIN:20;X" yields "20". Lines of 7 characters or fewer cannot hold a value and
                // are skipped, and unknown keys are ignored.
                if (strInfo.Length <= 7) continue;
                string para = strInfo.Substring(0, 4);
                if (para == "MODL") model = strInfo.Substring(5, strInfo.Length - 7);
                else if (para == "DMIN")
                {
                    string substr = strInfo.Substring(5, strInfo.Length - 7);
                    if (!int.TryParse(substr, out dist_min)) return UrgLidarResult.RET_REPLY_BAD_PARAMS;
                }
                else if (para == "DMAX")
                {
                    string substr = strInfo.Substring(5, strInfo.Length - 7);
                    if (!int.TryParse(substr, out dist_max)) return UrgLidarResult.RET_REPLY_BAD_PARAMS;
                }
                else if (para == "ARES")
                {
                    string substr = strInfo.Substring(5, strInfo.Length - 7);
                    if (!int.TryParse(substr, out round_pnts)) return UrgLidarResult.RET_REPLY_BAD_PARAMS;
                }
                else if (para == "AMIN")
                {
                    string substr = strInfo.Substring(5, strInfo.Length - 7);
                    if (!int.TryParse(substr, out step_min)) return UrgLidarResult.RET_REPLY_BAD_PARAMS;
                }
                else if (para == "AMAX")
                {
                    string substr = strInfo.Substring(5, strInfo.Length - 7);
                    if (!int.TryParse(substr, out step_max)) return UrgLidarResult.RET_REPLY_BAD_PARAMS;
                }
                else if (para == "AFRT")
                {
                    string substr = strInfo.Substring(5, strInfo.Length - 7);
                    if (!int.TryParse(substr, out step_front)) return UrgLidarResult.RET_REPLY_BAD_PARAMS;
                }
                else if (para == "SCAN")
                {
                    string substr = strInfo.Substring(5, strInfo.Length - 7);
                    if (!int.TryParse(substr, out scan_rpm)) return UrgLidarResult.RET_REPLY_BAD_PARAMS;
                }
            }
            return UrgLidarResult.RET_SUCCESS;
        }

        public UrgLidarResult UrgGetFirmwareInfo(out string sn, out string firmware_version, out string vendor, out string product, out string protocol)
        {
            firmware_version = product = vendor = sn = protocol = "";
            //
            //
            UrgLidarResult res = UrgSendCmd("VV\n", out string reply_status, out var reply, out double ts_0, out double ts_sent, out double trev);
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            if (reply_status != "00" && reply_status != "99") return UrgLidarResult.RET_REPLY_STATUS_ERROR;
            ////
            //// find parameters
            string str = Encoding.ASCII.GetString(reply, 0, reply.Length);
            char[] Delimiter = { '\n' };
            string[] strInfos = str.Split(Delimiter, StringSplitOptions.RemoveEmptyEntries);

            string strInfo;
            for (int i = 0; i < strInfos.Length; i++)
            {
                strInfo = strInfos[i];
                // These lines use the same layout as in UrgGetLidarParams, and the values are kept
                // as raw strings.
                if (strInfo.Length <= 7) continue;
                string para = strInfo.Substring(0, 4);
                if (para == "SERI") sn                  = strInfo.Substring(5, strInfo.Length - 7);
                else if (para == "FIRM") firmware_version = strInfo.Substring(5, strInfo.Length - 7);
                else if (para == "VEND") vendor           = strInfo.Substring(5, strInfo.Length - 7);
                else if (para == "PROD") product          = strInfo.Substring(5, strInfo.Length - 7);
                else if (para == "PROT") protocol         = strInfo.Substring(5, strInfo.Length - 7);
            }
            return UrgLidarResult.RET_SUCCESS;
        }

        public UrgLidarResult UrgGetStateInfo(out string model, out string laser_state, out string scan_speed, out string meas_mode,
            out string bit_rate, out string time_stamp, out string sensor_state)
        {
            sensor_state = time_stamp = bit_rate = meas_mode = scan_speed = laser_state = model = "";
            //
            UrgLidarResult res = UrgSendCmd("II\n", out string reply_status, out var reply, out double ts_0, out double ts_sent, out double trev);
            if (res != UrgLidarResult.RET_SUCCESS) return res;
            if (reply_status != "00" && reply_status != "99") return UrgLidarResult.RET_REPLY_STATUS_ERROR;
            ////
            //// find parameters
            string str = Encoding.ASCII.GetString(reply, 0, reply.Length);
            char[] Delimiter = { '\n' };
            string[] strInfos = str.Split(Delimiter, StringSplitOptions.RemoveEmptyEntries);

            string strInfo;
            for (int i = 0; i < strInfos.Length; i++)
            {
                strInfo = strInfos[i];
                if (strInfo.Length <= 7) continue;
                string para = strInfo.Substring(0, 4);
                if (para == "MODL") model          = strInfo.Substring(5, strInfo.Length - 7);
                else if (para == "LASR") laser_state = strInfo.Substring(5, strInfo.Length - 7);
                else if (para == "SCSP") scan_speed  = strInfo.Substring(5, strInfo.Length - 7);
                else if (para == "MESM") meas_mode   = strInfo.Substring(5, strInfo.Length - 7);
                else if (para == "SBPS") bit_rate    = strInfo.Substring(5, strInfo.Length - 7);
                else if (para == "TIME") time_stamp  = strInfo.Substring(5, strInfo.Length - 7);
                else if (para == "STAT") sensor_state = strInfo.Substring(5, strInfo.Length - 7);
            }
            return UrgLidarResult.RET_SUCCESS;
        }
        #endregion
        #region URG RW Functions
        //
        //
        public UrgLidarResult UrgSendCmd(string request, out string reply_status, out byte[] reply, out double ts_0, out double ts_sent, out double ts_rcv)
        {
            reply = null;
            reply_status = "";
            // All three timestamps start at the current time, so callers see defined values even
            // when nothing is sent.
            ts_rcv = ts_sent = ts_0 = SW2ms * Stopwatch.GetTimestamp();
            if (CurrentConnectType == 0) return UrgLidarResult.RET_NOT_CONNECTED;
            char[] trimChar = { '\n', '\r', ' ' };
            string strCmd = request.TrimEnd(trimChar);
            // CommTag cycles through 0–99 and is appended as ";NN", so the echo of this command
            // can be told apart from replies to earlier ones. For example, "GD0000108000\n" is
            // sent as "GD0000108000;07\n".
            CommTag = (CommTag + 1) % PACKETBUF_SIZE;
            strCmd += string.Format(";{0:D2}\n", CommTag);
            byte[] byteCmd = Encoding.ASCII.GetBytes(strCmd);
            // This waits about 30 ms for ReceiveData to finish a read, then claims bReading under
            // ReadingLock. Every return path below clears it again.
            if (bReading)
            {
                for (int i = 0; i < 30; i++)
                {
                    if (!bReading) break;
                    Thread.Sleep(1);
                }
            }
            lock (ReadingLock)
            {
                if (bReading) return UrgLidarResult.RET_IO_CONFLICT;
                bReading = true;
            }
            try
            {
                if (CurrentConnectType == 1)
                {
                    ts_0 = SW2ms * Stopwatch.GetTimestamp();
                    ComConnection.Write(byteCmd, 0, byteCmd.Length);
                    ts_sent = SW2ms * Stopwatch.GetTimestamp();
                }
                else if (CurrentConnectType == 2)
                {
                    ts_0 = SW2ms * Stopwatch.GetTimestamp();
                    NetStream.Write(byteCmd, 0, byteCmd.Length);
                    ts_sent = SW2ms * Stopwatch.GetTimestamp();
                }
            }
            catch (Exception)
            {
                // A write failure is reported as a timeout.
                bReading = false;
                return UrgLidarResult.RET_REPLY_TIMEOUT;
            }
            //
            double tt0 = SW2ms * Stopwatch.GetTimestamp();
            UrgLidarResult res = UrgLidarResult.RET_SUCCESS;
            string inRequest = "";
            // Replies whose echo differs from strCmd are read and discarded. The timeout counts
            // from just after the write. The result of the matching ReadPacket is returned, and it
            // may be a bad-status code.
            while (inRequest != strCmd)
            {
                // received reply from Lidar
                res = ReadPacket(out inRequest, out reply_status, out reply, out ts_rcv);
                if (ts_rcv - tt0 > IOtimeout_ms)
                {
                    bReading = false;
                    return UrgLidarResult.RET_REPLY_TIMEOUT;
                }
            }
            bReading = false;
            return res;
        }
        //
        //
        const int FRAME_SIZE = 40000;
        /// <summary>
        /// A frame holds up to 40000 bytes. The receive ring holds 100 frames and the TCP receive
        /// buffer 40. PACKETBUF_SIZE also bounds CommTag, which keeps the tag to two digits.
        /// </summary>
        const int TCPBUF_SIZE = 40 * FRAME_SIZE;
        const int RCVBUF_SIZE = 100 * FRAME_SIZE;
        const int PACKETBUF_SIZE = 100;            // packet buffer to store the decoded data
        //
        //
        private SerialPort ComConnection;
        private TcpClient TcpConnection;
        //
        //
        private NetworkStream NetStream;
        //
        private byte[] frameBuf;
        private const byte LF = 10; //0x0a
        private int CommTag;
        //
        private byte[] rcvBuf;
        /// <summary>
        /// head is the next byte to parse and tail the next byte to write; head == tail means
        /// empty.
        /// </summary>
        private int head_rcvBuf, tail_rcvBuf;  // buffer head & tail pointers
        //
        private double[][] LidarDataBuf;      // decoded lidar scanning data. LidarDataBuf[k][j] k: fragment #, j: data datumsize
        private double[] LidarDataTimestamp;    // C# timestamps of Lidar Data (in ms)
        private int[] LidarTime;
        /// <summary>
        /// ReceiveData writes at tail_packBuf and ReadLidarData reads at head_packBuf; equal values
        /// mean nothing is unread.
        /// </summary>
        private int head_packBuf, tail_packBuf; // pointers of packet buffer
        #endregion
        #region Network Data Reading
        //
        private UrgLidarResult ReadPacket(out string request, out string reply_status, out byte[] reply, out double ts_rcv)
        {
            request = reply_status = "";
            reply = null;
            // Read from the buffer
            int scannow;
            try
            {
                if (CurrentConnectType == 1)
                {
                    while (ComConnection.BytesToRead > 0)
                    {
                        int remains;
                        // Each read fills only the contiguous free part: up to head when the
                        // writer is behind it, otherwise up to the end of the array, after which
                        // tail wraps to 0.
                        if (head_rcvBuf > tail_rcvBuf) remains = head_rcvBuf - tail_rcvBuf;
                        else remains = RCVBUF_SIZE - tail_rcvBuf;
                        int scansize = ComConnection.Read(rcvBuf, tail_rcvBuf, remains);
                        if (scansize > 0)
                        {
                            tail_rcvBuf += scansize;
                            if (tail_rcvBuf >= RCVBUF_SIZE) tail_rcvBuf = 0;
                            // If tail met head the ring would look empty, so the oldest byte is
                            // dropped by moving head one step, and reading stops for this call.
                            if (head_rcvBuf == tail_rcvBuf)
                            {
                                head_rcvBuf = (head_rcvBuf + 1) % RCVBUF_SIZE;
                                break;
                            }
                        }
                    }
                }
                else if (CurrentConnectType == 2)
                {
                    while (NetStream.DataAvailable)
                    {
                        int remains;
                        if (head_rcvBuf > tail_rcvBuf) remains = head_rcvBuf - tail_rcvBuf;
                        else remains = RCVBUF_SIZE - tail_rcvBuf;
                        scannow = NetStream.Read(rcvBuf, tail_rcvBuf, remains);
                        if (scannow > 0)
                        {
                            tail_rcvBuf += scannow;
                            if (tail_rcvBuf >= RCVBUF_SIZE) tail_rcvBuf = 0;
                            if (head_rcvBuf == tail_rcvBuf)
                            {
                                head_rcvBuf = (head_rcvBuf + 1) % RCVBUF_SIZE;
                                break;
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
            }
            //
            ts_rcv = SW2ms * Stopwatch.GetTimestamp();
            if (head_rcvBuf == tail_rcvBuf) return UrgLidarResult.RET_REPLY_NOPACKET;
            //
            //
            scannow = head_rcvBuf;
            //
            // read until the end of a message line
            for (int i = 0; i < frameBuf.Length; i++)
            {
                frameBuf[i] = rcvBuf[scannow];
                if (frameBuf[i] == LF)
                {
                    // Two LFs before any echo text end an empty packet. They are skipped and the
                    // line restarts at the next byte.
                    i++; scannow++;
                    if (scannow >= RCVBUF_SIZE) scannow = 0;
                    if (scannow == tail_rcvBuf) return UrgLidarResult.RET_REPLY_NOPACKET;
                    frameBuf[i] = rcvBuf[scannow];
                    if (frameBuf[i] == LF)
                    {
                        head_rcvBuf = (scannow + 1) % RCVBUF_SIZE;
                        if (head_rcvBuf == tail_rcvBuf) return UrgLidarResult.RET_REPLY_NOPACKET;
                        scannow = head_rcvBuf;
                        i = -1;
                        continue;
                    }
                    // The echo keeps its trailing LF, which UrgSendCmd relies on when comparing it
                    // with the sent command.
                    request = Encoding.ASCII.GetString(frameBuf, 0, i);
                    break;
                }
                scannow++;
                if (scannow >= RCVBUF_SIZE) scannow = 0;
                if (scannow == tail_rcvBuf) return UrgLidarResult.RET_REPLY_NOPACKET;
            }
            // read until the end of a packet
            for (int i = 0; i < frameBuf.Length; i++)
            {
                frameBuf[i] = rcvBuf[scannow];
                if (frameBuf[i] == LF)
                {
                    i++;
                    scannow++;
                    if (scannow >= RCVBUF_SIZE) scannow = 0;
                    if (scannow == tail_rcvBuf) return UrgLidarResult.RET_REPLY_NOPACKET;
                    frameBuf[i] = rcvBuf[scannow];
                    if (frameBuf[i] == LF)
                    {
                        i++;
                        head_rcvBuf = (scannow + 1) % RCVBUF_SIZE;
                        // The status block is two status characters, a checksum character and an
                        // LF. So frameBuf[3] must be LF, and CheckSum covers bytes 0–1 against
                        // byte 2.
                        if (i < 5) return UrgLidarResult.RET_REPLY_STATUS_BAD;
                        if (frameBuf[3] != LF || CheckSum(frameBuf, 0, 2) != UrgLidarResult.RET_SUCCESS)
                            return UrgLidarResult.RET_REPLY_STATUS_BAD;
                        reply_status = Encoding.ASCII.GetString(frameBuf, 0, 2);
                        // reply is a fresh copy of everything after the status block, including
                        // the closing LF LF, because the decoders reuse frameBuf.
                        reply = new byte[i - 4];
                        Array.Copy(frameBuf, 4, reply, 0, i - 4);
                        //
                        return UrgLidarResult.RET_SUCCESS;
                    }
                }
                scannow++;
                if (scannow >= RCVBUF_SIZE) scannow = 0;
                if (scannow == tail_rcvBuf) return UrgLidarResult.RET_REPLY_NOPACKET;
            }
            // A reply longer than frameBuf cannot be held. head skips past what was scanned and
            // the call reports a bad status.
            head_rcvBuf = scannow;
            return UrgLidarResult.RET_REPLY_STATUS_BAD;
        }
        //
        #endregion
        #region  Lidar Data Decoding
        private UrgLidarResult DecodeLidarData(byte[] reply, double[] Lidar_data, out int ts,
           out int data_length)
        {
            ts = data_length = 0;
            // The reply starts with 4 timestamp characters, a checksum character and an LF.
            // Anything shorter than 9 bytes or with a bad checksum is rejected before ts is
            // decoded.
            if (reply.Length < 9 || reply[5] != LF || CheckSum(reply, 0, 4) != UrgLidarResult.RET_SUCCESS) return UrgLidarResult.RET_CHECKSUM_ERROR;
            //
            //
            ts = CharacterDecode(reply, 0, 4);
            int isum = 0;
            int iframe = 0;
            // Data lines each end in a checksum character and an LF. Stepping iframe back over the
            // checksum lets the next line overwrite it, so frameBuf ends up holding only the
            // concatenated payload; a 64-byte line plus checksum and LF adds 64 bytes. An LF right
            // after the last check (isum == iframe) adds nothing and is skipped.
            for (int i = 6; i < reply.Length; i++)
            {
                frameBuf[iframe] = reply[i];
                if (frameBuf[iframe] != LF)
                {
                    iframe++;
                    continue;
                }
                // decode and check if LF
                if (isum == iframe) continue;
                iframe--;
                if (CheckSum(frameBuf, isum, iframe) != UrgLidarResult.RET_SUCCESS) return UrgLidarResult.RET_CHECKSUM_ERROR;
                isum = iframe;
            }
            //
            int decode_ibyte = 0;
            int frameLimit = iframe;
            // Each value is 3 characters read as millimetres and stored in metres, up to 262.143
            // m. In ME mode the same loop reads distance and intensity alternately into one array.
            // If the payload ends early, data_length holds the count already written.
            for (int i = 0; i < Lidar_data.Length; i++)
            {
                if (decode_ibyte + 3 > frameLimit)
                {
                    data_length = i;
                    return UrgLidarResult.RET_DECODE_SHORT;
                }
                Lidar_data[i] = CharacterDecode(frameBuf, decode_ibyte, 3) * 0.001; // [m]
                decode_ibyte += 3;
            }
            data_length = Lidar_data.Length;
            return UrgLidarResult.RET_SUCCESS;
        }
        private UrgLidarResult DecodeLidarMultiDistance(byte[] reply, double[] Lidar_data, out int ts,
            out int data_length)
        {
            ts = data_length = 0;
            if (reply.Length < 9 || reply[5] != LF || CheckSum(reply, 0, 4) != UrgLidarResult.RET_SUCCESS) return UrgLidarResult.RET_CHECKSUM_ERROR;
            //
            //
            ts = CharacterDecode(reply, 0, 4);
            int isum = 0;
            int iframe = 0;
            for (int i = 6; i < reply.Length; i++)
            {
                frameBuf[iframe] = reply[i];
                if (frameBuf[iframe] != LF)
                {
                    iframe++;
                    continue;
                }
                // decode and check if LF
                if (isum == iframe) continue;
                iframe--;
                if (CheckSum(frameBuf, isum, iframe) != UrgLidarResult.RET_SUCCESS) return UrgLidarResult.RET_CHECKSUM_ERROR;
                isum = iframe;
            }
            //
            //
            int decode_ibyte = 0;
            int frameLimit = iframe;
            // Each step holds up to three echoes separated by '&', and absent echoes are stored as
            // 0. Every pass writes i, i+1 and i+2, so Lidar_data's length must be a multiple of 3.
            for (int i = 0; i < Lidar_data.Length; i+=3)
            {
                if (decode_ibyte + 3 > frameLimit)
                {
                    data_length = i;
                    return UrgLidarResult.RET_DECODE_SHORT;
                }
                Lidar_data[i] = CharacterDecode(frameBuf, decode_ibyte, 3) * 0.001; // [m]
                decode_ibyte += 3;
                if (frameBuf[decode_ibyte] != '&')
                {
                    Lidar_data[i + 1] = Lidar_data[i + 2] = 0;
                }
                else
                {
                    decode_ibyte++; // step over the '&'
                    if (decode_ibyte + 3 > frameLimit)
                    {
                        data_length = i + 1;
                        return UrgLidarResult.RET_DECODE_SHORT;
                    }
                    Lidar_data[i + 1] = CharacterDecode(frameBuf, decode_ibyte, 3) * 0.001; // [m]
                    decode_ibyte += 3;
                    if (frameBuf[decode_ibyte] != '&')
                    {
                        Lidar_data[i + 2] = 0;
                    }
                    else
                    {
                        decode_ibyte++; // step over the '&'
                        if (decode_ibyte + 3 > frameLimit)
                        {
                            data_length = i + 2;
                            return UrgLidarResult.RET_DECODE_SHORT;
                        }
                        Lidar_data[i + 2] = CharacterDecode(frameBuf, decode_ibyte, 3) * 0.001; // [m]
                        decode_ibyte += 3;
                    }
                }
            }
            data_length = Lidar_data.Length;
            return UrgLidarResult.RET_SUCCESS;
        }
        private UrgLidarResult DecodeLidarMultiDistanceIntensity(byte[] reply, double[] Lidar_data, out int ts,
            out int data_length)
        {
            ts = data_length = 0;
            if (reply.Length < 9 || reply[5] != LF || CheckSum(reply, 0, 4) != UrgLidarResult.RET_SUCCESS) return UrgLidarResult.RET_CHECKSUM_ERROR;
            //
            // convert into frame
            ts = CharacterDecode(reply, 0, 4);
            int isum = 0;
            int iframe = 0;
            for (int i = 6; i < reply.Length; i++)
            {
                frameBuf[iframe] = reply[i];
                if (frameBuf[iframe] != LF)
                {
                    iframe++;
                    continue;
                }
                // decode and check if LF
                if (isum == iframe) continue;
                iframe--;
                if (CheckSum(frameBuf, isum, iframe) != UrgLidarResult.RET_SUCCESS) return UrgLidarResult.RET_CHECKSUM_ERROR;
                isum = iframe;
            }
            //
            //
            int decode_ibyte = 0;
            int frameLimit = iframe;
            // This works like the multi-echo decoder, but each echo is a 6-character pair, and the
            // second value of each pair gets the same 0.001 factor. The length must be a multiple
            // of 6.
            for (int i = 0; i < Lidar_data.Length; i += 6)
            {
                if (decode_ibyte + 6 > frameLimit)
                {
                    data_length = i;
                    return UrgLidarResult.RET_DECODE_SHORT;
                }
                Lidar_data[i] = CharacterDecode(frameBuf, decode_ibyte, 3) * 0.001; // [m]
                decode_ibyte += 3;
                Lidar_data[i + 1] = CharacterDecode(frameBuf, decode_ibyte, 3) * 0.001; // [m]
                decode_ibyte += 3;
                if (frameBuf[decode_ibyte] != '&')
                {
                    Lidar_data[i + 2] = Lidar_data[i + 3] = Lidar_data[i + 4] = Lidar_data[i + 5] = 0;
                }
                else
                {
                    decode_ibyte++; // step over the '&'
                    if (decode_ibyte + 6 > frameLimit)
                    {
                        data_length = i + 2;
                        return UrgLidarResult.RET_DECODE_SHORT;
                    }
                    Lidar_data[i + 2] = CharacterDecode(frameBuf, decode_ibyte, 3) * 0.001; // [m]
                    decode_ibyte += 3;
                    Lidar_data[i + 3] = CharacterDecode(frameBuf, decode_ibyte, 3) * 0.001; // [m]
                    decode_ibyte += 3;
                    if (frameBuf[decode_ibyte] != '&')
                    {
                        Lidar_data[i + 4] = Lidar_data[i + 5] = 0;
                    }
                    else
                    {
                        decode_ibyte++; // step over the '&'
                        if (decode_ibyte + 6 > frameLimit)
                        {
                            data_length = i + 4;
                            return UrgLidarResult.RET_DECODE_SHORT;
                        }
                        Lidar_data[i + 4] = CharacterDecode(frameBuf, decode_ibyte, 3) * 0.001; // [m]
                        decode_ibyte += 3;
                        Lidar_data[i + 5] = CharacterDecode(frameBuf, decode_ibyte, 3) * 0.001; // [m]
                        decode_ibyte += 3;
                    }
                }
            }
            data_length = Lidar_data.Length;
            return UrgLidarResult.RET_SUCCESS;

        }
        //
        private static UrgLidarResult CheckSum(byte[] data, int idx0, int idx1)
        {
            // This sums data[idx0..idx1-1], keeps the low 6 bits, adds 0x30 and compares the
            // result with the byte at idx1. For status "00": 0x30 + 0x30 = 0x60, & 0x3f = 0x20, +
            // 0x30 = 0x50, so the check byte must be 'P'. An empty range or an idx1 past the end
            // fails.
            if (idx0 >= idx1 || idx1 >= data.Length) return UrgLidarResult.RET_CHECKSUM_ERROR;
            int iSum = 0;
            for (int i = idx0; i < idx1; i++) iSum += data[i];
            iSum = (iSum & 0x3f) + 0x30;
            if (iSum == data[idx1]) return UrgLidarResult.RET_SUCCESS;
            return UrgLidarResult.RET_CHECKSUM_ERROR;
        }
        private static int CharacterDecode(byte[] codedData, int idx0, int data_len)
        {
            // After subtracting 0x30, each byte carries 6 bits, most significant first, so "10"
            // gives 1 << 6 = 64. Three characters reach at most 262143 and four characters
            // 0xFFFFFF. A range past the end returns 0.
            if (idx0 + data_len > codedData.Length) return 0;
            int value = 0;
            for (int i = idx0; i < idx0 + data_len; i++)
            {
                int ivalue = (codedData[i] - 0x30) & 0x3f;
                value = (value << 6) + ivalue;
            }
            return value;
        }
        #endregion
        #endregion
    }
}
