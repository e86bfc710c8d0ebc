/*
 * Drives a stepper-motor rotary stage controller over either a serial port or a TCP socket,
 * exchanging fixed 8-byte command and reply frames through a single SendCmd path that every other
 * method funnels into. After a connection is opened, InitPmc stores the controller address, reads
 * the microstep, sets the speed curve and zeroes the angle; the setters and TestCommTime do
 * nothing until isReady, which needs a live connection and a positive address. Each successful
 * Start method sends one command and spawns an OnMove thread. That thread polls the position every
 * rs_tracks_interval ms, appends samples to a ring buffer and steps an acceleration, steady and
 * deceleration state machine. EstimatePosition and EstimateAngle combine that buffer with the
 * recorded phase boundaries to estimate the position at any millisecond timestamp, while a busy
 * flag taken under a lock keeps the polling thread and callers from using the channel at the same
 * time.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace RotaryStage
{

    /// <summary>
    /// Positions are signed step counts held by the controller counter. Angles are that count times
    /// StepAngle / PmcMicroStep plus an offset. Every timestamp field holds milliseconds, computed
    /// as SW2ms times a Stopwatch tick count.
    /// </summary>
    public class RotaryStageComm
    {

        /// <summary>
        /// Only recorded by the open methods; nothing here sends it to the controller, and it stays
        /// -1 until a connection has opened.
        /// </summary>
        public int pmc_baud { get; private set; } = -1;
        /// <summary>
        /// Milliseconds; used as the port write timeout and, in SendCmd, as the deadline for a
        /// reply measured from the moment the command finished sending.
        /// </summary>
        public int pmc_timeout { get; private set; } = 100;
        /// <summary>
        /// Set only by TestCommTime: the average milliseconds per command exchange.
        /// </summary>
        public double commtime_avg { get; private set; } = 0;
        public double StepAngle { get; private set; } = 0.02;
        public uint PmcVersion { get; private set; } = 0;
        /// <summary>
        /// Kept within 1..128 by GetPmcMicroStep, which is the only code that assigns it, so the
        /// angle conversions that divide by it never divide by zero.
        /// </summary>
        private uint _MicroStep = 1;
        /// <summary>
        /// Holds 65535 until the first successful GetPmcMaxCurrent.
        /// </summary>
        private uint _MaxCurrent = 65535;
        /// <summary>
        /// These four caches change only when the matching set command succeeds, so they mirror the
        /// last value the controller accepted.
        /// </summary>
        private uint _StartVelocity = 0;
        private uint _StopVelocity = 0;
        private uint _AccCoef = 0;
        private uint _DecCoef = 0;

        /// <summary>
        /// Signed speed in steps per second, measured from the last two position samples in
        /// GetPmcCurrentPos; motion logic treats zero as standing still.
        /// </summary>
        private int _stage_speed = 0;
        /// <summary>
        /// Send time, in ms, of the last command that read or wrote the position; commtime_PmcPos
        /// is the reply time minus this.
        /// </summary>
        public double timestamp_PmcPos { get; private set; } = 0;
        public double commtime_PmcPos { get; private set; } = 0;
        /// <summary>
        /// Written by the OnMove thread and read elsewhere without synchronisation.
        /// </summary>
        public RsMotionStatus move_status = RsMotionStatus.MOT_HALT;
        /// <summary>
        /// Phase boundary positions of the current move; start equal to target marks continuous
        /// velocity mode.
        /// </summary>
        internal int move_pos_start = 0;
        internal int move_pos_target = 0;
        internal int move_pos_acc = 0;
        internal int move_pos_dec = 0;
        /// <summary>
        /// Phase boundary times in ms; OnMove resets the later three to 0, and EstimatePosition
        /// treats a value of 0 or less as a boundary not yet reached.
        /// </summary>
        internal double move_ts_start = 0;
        internal double move_ts_target = 0;
        internal double move_ts_acc = 0;
        internal double move_ts_dec = 0;
        /// <summary>
        /// Steps per second during the steady phase, refined on each poll by OnMove.
        /// </summary>
        public double move_spd_steady { get; private set; } = 0;
        public double move_angle_start { get; private set; } = 0;
        public double move_angle_target { get; private set; } = 0;

        /// <summary>
        /// Milliseconds between position polls in OnMove; InitPmc enforces a minimum of 10.
        /// </summary>
        public int rs_tracks_interval { get; private set; } = 100;
        public int rs_tracks_len { get; private set; } = 1000;
        /// <summary>
        /// Row indexes into rs_tracks; each column is one sample holding timestamp, position,
        /// angle, speed and speed in angle units.
        /// </summary>
        internal readonly int track_ts = 0;
        internal readonly int track_pos = 1;
        internal readonly int track_angle = 2;
        internal readonly int track_speed = 3;
        internal readonly int track_speedDeg = 4;
        /// <summary>
        /// Ring buffer of samples; this small array is replaced by one of rs_tracks_len columns in
        /// InitPmc.
        /// </summary>
        internal double[,] rs_tracks = new double[5,10];
        /// <summary>
        /// Column of the newest sample; AddTrack advances it before writing.
        /// </summary>
        internal int p_tracks = 0;

        /// <summary>
        /// Creates unopened connection objects so that the connect_type getter and CloseConnection
        /// can touch them before any open call.
        /// </summary>
        public RotaryStageComm()
        {
            ComConnection = new SerialPort();
            TcpConnection = new TcpClient();
            bPmcIO = false;
        }

        /// <summary>
        /// The finalizer runs the full close path, including the abort and the wait for standstill
        /// when still ready.
        /// </summary>
        ~RotaryStageComm()
        {
            CloseConnection();
        }

        /// <summary>
        /// Parses the endpoint, pings the host, opens a TCP connection and records the settings;
        /// the baud value is stored but not sent.
        /// </summary>
        public RotaryStageResult OpenNetwork(string ip, string port, int baud, int timeout_ms = 100)
        {
            // The connect_type getter re-checks the live link, so a dropped connection counts as
            // offline and may be reopened.
            if (connect_type > (int)RsConnectType.CONNECT_OFFLINE)
                return RotaryStageResult.RET_REOPEN_CANCEL;

            pmc_timeout = timeout_ms;

            IPAddress ipadd;
            int portnum;
            // IPAddress.Parse, int.Parse and the IPEndPoint constructor throw on malformed text or
            // an out-of-range port, and any of these becomes RET_ARGUMENT_ERR.
            try
            {
                ipadd = IPAddress.Parse(ip);
                portnum = int.Parse(port);
                Remote = new IPEndPoint(ipadd, portnum);
            }
            catch (Exception)
            {
                return RotaryStageResult.RET_ARGUMENT_ERR;
            }

            try
            {
                // The ping timeout is fixed at 100 ms whatever timeout_ms is, and a host that does
                // not answer ICMP is rejected before TCP is tried.
                int ping_timeout = 100;
                Ping ping = new Ping();
                PingReply pinf = ping.Send(ipadd, ping_timeout);
                if (pinf.Status != IPStatus.Success) return RotaryStageResult.RET_DTU_PING_FAIL;

                // Set before Connect; if Connect throws, CloseConnection in the catch resets the
                // type and the address.
                connect_type = (int)RsConnectType.CONNECT_NET_TCP;
                TcpConnection = new TcpClient();
                // Disabling Nagle's algorithm makes each 8-byte frame go out immediately instead
                // of waiting to be coalesced.
                TcpConnection.NoDelay = true;
                TcpConnection.Connect(ipadd, portnum);
                NetStream = TcpConnection.GetStream();
                // Only a write timeout is set; SendCmd waits for replies by polling Available
                // against pmc_timeout.
                NetStream.WriteTimeout = pmc_timeout;
            }
            catch (Exception)
            {
                CloseConnection();
                return RotaryStageResult.RET_DTU_CONNECT_FAIL;
            }

            // Clears the busy flag so the first SendCmd on the new link is not refused as a
            // conflict.
            bPmcIO = false;

            dtuip_comport = ipadd.ToString();
            dtuport_combaud = portnum.ToString();
            pmc_baud = baud;
            return RotaryStageResult.RET_SUCCESS;
        }

        /// <summary>
        /// Opens the named port with SerialPort defaults for everything except name, baud and write
        /// timeout; replies are read by polling in SendCmd.
        /// </summary>
        public RotaryStageResult OpenComport(string comp, int baud, int timeout_ms = 100)
        {
            if (connect_type > (int)RsConnectType.CONNECT_OFFLINE)
                return RotaryStageResult.RET_REOPEN_CANCEL;

            // Set before the port opens; a failed Open is undone by CloseConnection in the catch.
            connect_type = (int)RsConnectType.CONNECT_COM_PORT;
            pmc_timeout = timeout_ms;
            try
            {
                // Open com port
                ComConnection = new SerialPort();
                ComConnection.PortName = comp;
                ComConnection.BaudRate = baud;
                ComConnection.WriteTimeout = pmc_timeout;
                ComConnection.Open();
            }
            catch (Exception)
            {
                CloseConnection();
                return RotaryStageResult.RET_COMP_OPEN_FAIL;
            }

            dtuip_comport = comp;
            dtuport_combaud = baud.ToString();
            pmc_baud = baud;
            return RotaryStageResult.RET_SUCCESS;
        }

        /// <summary>
        /// Stops a ready stage, closes both transports and leaves isReady false.
        /// </summary>
        public void CloseConnection()
        {
            // stage_speed only changes when GetPmcCurrentPos runs, as it does in the OnMove
            // thread, so the wait ends early only if that polling sees standstill; otherwise it
            // lasts about 1000 sleeps of 1 ms.
            if (isReady)
            {
                AbortMove();
                for (int i = 0; i < 1000; i++)
                {
                    if (this.stage_speed == 0)
                    {
                        break;
                    }
                    Thread.Sleep(1);
                }
            }

            try
            {
                if (TcpConnection != null)
                {
                    TcpConnection.Close();
                    // Replaces the closed client with a fresh, unconnected one so the connect_type
                    // getter and a later OpenNetwork work on a live object.
                    TcpConnection = new TcpClient();
                }
            }
            catch (Exception)
            { }

            try
            {
                if (ComConnection != null && ComConnection.IsOpen)
                    ComConnection.Close();
            }
            catch (Exception)
            { }
            // Address -1 makes isReady false and makes SendCmd answer RET_ADDRESS_ERR until
            // InitPmc runs again.
            connect_type = 0;
            address_pmc = -1;
        }

        /// <summary>
        /// Validates the arguments, allocates the track buffer and talks to the controller at the
        /// given address; only a failed microstep read aborts the setup.
        /// </summary>
        public RotaryStageResult InitPmc(byte address, int track_interval = 100, int tracks_len = 6000, double step_angle = 0.02)
        {
            if (track_interval < 10 || tracks_len < 10 || step_angle <= 0) 
                return RotaryStageResult.RET_ARGUMENT_ERR;

            rs_tracks_interval = track_interval;
            rs_tracks_len = tracks_len;
            // Reallocating discards every earlier sample.
            rs_tracks = new double[5,rs_tracks_len];
            p_tracks = 0;

            address_pmc = address;
            StepAngle = step_angle;

            // Get micro step for timestamp estimation
            RotaryStageResult result = GetPmcMicroStep(out uint microstep);
            // The microstep read is the one mandatory exchange; on failure the address goes back
            // to -1 so isReady stays false.
            if (result != RotaryStageResult.RET_SUCCESS)
            {
                address_pmc = -1;
                return result;
            }

            // Get PMC version for compatibility
            result = GetPmcVersion(out uint version);
            // A failed version read does not stop initialisation; GetPmcVersion has already set
            // PmcVersion to 0.
            if (result != RotaryStageResult.RET_SUCCESS)
            {
                // 综合S4116.2之前的软件版本，由于当前状态确定，不用考虑兼容（建议上位机更新S4116通讯协议）
            }

            // Get PMC current for compatibility
            result = GetPmcMaxCurrent(out uint current);
            if (result != RotaryStageResult.RET_SUCCESS)
            {
            }

            // PMC 速度曲线默认参数设置
            this.SetPmcSpeedCurve(800, 800, 5, 4);

            // Stops any motion before TestCommTime rewrites the position counter.
            AbortMove();

            // The returned value is not used here; the measured average is kept in commtime_avg.
            double ctime = TestCommTime(6);

            // Forced to zero because the PmcCurrentAngle setter on the next line does nothing
            // while stage_speed is nonzero; that setter zeroes the angle offset and the counter.
            stage_speed = 0;
            PmcCurrentAngle = 0;

            // 初始化Track数组
            for (int i = 0; i < this.rs_tracks_len; i++)
                AddTrack(SW2ms * Stopwatch.GetTimestamp());

            return RotaryStageResult.RET_SUCCESS;
        }

        /// <summary>
        /// Returns -1 unless ready and stopped, and also on any failed exchange or readback
        /// mismatch; otherwise returns and stores the mean milliseconds per command.
        /// </summary>
        public double TestCommTime(int test_times)
        {
            if (!isReady || (this.stage_speed != 0))
                return -1;

            // One initial read, one write and one read per test, and a final write and read: 6
            // tests give 1 + 12 + 2 = 15 exchanges.
            int total_times = test_times * 2 + 3;
            long ts_start = Stopwatch.GetTimestamp();

            // 先记录坐标现场
            uint home_pos;
            RotaryStageResult result;

            long ts_discard;
            long ts_sent;
            long ts_reply;
            // Saves the current counter so it can be written back at the end.
            result = GetPosition(out home_pos, out ts_discard, out ts_sent, out ts_reply);
            if(result != RotaryStageResult.RET_SUCCESS)
                return -1;
            for (int i = 0; i < test_times; i++)
            {
                // 移动2次并读出坐标，检查PMC的反应
                int idist = (i - test_times / 2) * 40000;

                // Set
                result = SetPosition((uint)idist, out ts_reply, out ts_sent, out ts_discard);
                if(result != RotaryStageResult.RET_SUCCESS)
                    return -1;

                // Get
                uint u_pos;
                result = GetPosition(out u_pos, out ts_discard, out ts_sent, out ts_reply);
                if (result != RotaryStageResult.RET_SUCCESS)
                    return -1;

                // Check
                if (idist != (int)u_pos)
                {
                    // does not match
                    return -1;
                }

            }

            // Set
            result = SetPosition(home_pos, out ts_reply, out ts_sent, out ts_discard);
            if (result != RotaryStageResult.RET_SUCCESS)
                return -1;

            // Get
            result = GetPosition(out uint pos, out ts_discard, out ts_sent, out ts_reply);
            if (result != RotaryStageResult.RET_SUCCESS || home_pos != pos)
                return -1;


            long ts_final = Stopwatch.GetTimestamp();
            // Elapsed time over all exchanges, including SendCmd's polling sleeps: 30 ms over 15
            // exchanges gives 2 ms.
            commtime_avg = SW2ms * (ts_final - ts_start) / total_times;
            return commtime_avg;
        }

        /// <summary>
        /// True only with a live connection and a positive address, so address 0, the default
        /// before InitPmc, also counts as not ready.
        /// </summary>
        public bool isReady
        {
            get
            {
                return (connect_type > (int)RsConnectType.CONNECT_OFFLINE) && (address_pmc > 0);
            }
        }

        /// <summary>
        /// Reading this has a side effect: if the chosen transport is no longer connected or open,
        /// the stored type drops to offline permanently.
        /// </summary>
        public int connect_type
        {
            get
            {
                // && binds tighter than ||, so each transport is checked against its own
                // connection object.
                if (_connect_type == (int)RsConnectType.CONNECT_NET_TCP && !TcpConnection.Connected ||
                    _connect_type == (int)RsConnectType.CONNECT_COM_PORT && !ComConnection.IsOpen)
                {
                    _connect_type = (int)RsConnectType.CONNECT_OFFLINE;
                }
                return _connect_type;
            }
            private set
            {
                _connect_type = value;
            }
        }
        private int _connect_type = (int)RsConnectType.CONNECT_OFFLINE;

        public int address_pmc { get; private set; }
        public string dtuip_comport { get; private set; }
        public string dtuport_combaud { get; private set; }

        /// <summary>
        /// Reads the firmware version into PmcVersion, writing 0 when the read fails.
        /// </summary>
        public RotaryStageResult GetPmcVersion(out uint version)
        {
            RotaryStageResult result = GetFirmwareVersion(out version);
            if (result != RotaryStageResult.RET_SUCCESS)
                version = 0;
            
            PmcVersion = version;
            return result;
        }

        /// <summary>
        /// The setter needs a ready, stopped stage and then confirms the new value by reading it
        /// back, so the cache holds whatever the controller reports.
        /// </summary>
        public uint PmcMicroStep
        {
            get { return _MicroStep; }
            set
            {
                if (!isReady || (this.stage_speed != 0))
                    return;

                // Reassigning the current angle stores it as the offset and zeroes the counter, so
                // the angle stays the same after the microstep, and with it the step-to-angle
                // ratio, changes.
                double ang = this.PmcCurrentAngle; // chache current angle for micro step modification
                PmcCurrentAngle = ang;

                SetMicroStep(value);

                uint v;
                // If the controller rejected or mis-stored the value, this readback keeps the
                // cache on the accepted one.
                GetPmcMicroStep(out v);
            }
        }

        /// <summary>
        /// On success, 0 is taken as 1 and 1..128 is accepted, while anything above 128, say 256,
        /// leaves the cache unchanged; the out value is always the cache.
        /// </summary>
        public RotaryStageResult GetPmcMicroStep(out uint micro_step)
        {
            RotaryStageResult result = GetMicroStep(out micro_step);
            if (result == RotaryStageResult.RET_SUCCESS)
            {
                if (micro_step == 0) _MicroStep = 1;
                else if (micro_step <= 128) _MicroStep = micro_step;
                // codes above cover older PMC firmware issues
            }
            micro_step = _MicroStep;
            return result;
        }

        public uint PmcMaxCurrent
        {
            get { return _MaxCurrent; }
            set
            {
                // Clamped to 400..4000 before sending, so 5000 is sent as 4000; the readback then
                // refreshes the cache.
                if (!isReady || (this.stage_speed != 0))
                    return;

                uint p = value;
                if (value < 400) p = 400;
                else if (value > 4000) p = 4000;
                SetMaxCurrent(p);
                uint v;
                GetPmcMaxCurrent(out v);
            }
        }

        /// <summary>
        /// On failure the cached value, 65535 before any successful read, is returned alongside the
        /// error code.
        /// </summary>
        public RotaryStageResult GetPmcMaxCurrent(out uint max_current)
        {
            RotaryStageResult result = GetMaxCurrent(out max_current);
            if (result == RotaryStageResult.RET_SUCCESS) _MaxCurrent = max_current;
            max_current = _MaxCurrent;
            return result;
        }

        /// <summary>
        /// Returns false only when not ready or moving; individual send failures are not reported
        /// and simply leave that cache unchanged.
        /// </summary>
        public bool SetPmcSpeedCurve(uint start_spd = 800,uint stop_spd = 800, uint acc_coef = 5, uint dec_coef = 4)
        {
            if (!isReady || stage_speed != 0)
                return false;

            PmcStartVelocity = start_spd;
            PmcStopVelocity = stop_spd;
            PmcAccCoef = acc_coef;
            PmcDecCoef = dec_coef;
            return true;
        }

        /// <summary>
        /// Clamped to 65..3000: 20 is sent as 65 and 5000 as 3000.
        /// </summary>
        public uint PmcStartVelocity
        {
            get { return _StartVelocity; }
            private set
            {
                uint p = value;
                if (value < 65) p = 65;
                else if (value > 3000) p = 3000;
                RotaryStageResult result = SetStartVelocity(p);
                if (result == RotaryStageResult.RET_SUCCESS)
                    _StartVelocity = p;
            }
        }

        public uint PmcStopVelocity
        {
            get { return _StopVelocity; }
            private set
            {
                uint p = value;
                if (value < 65) p = 65;
                else if (value > 3000) p = 3000;
                RotaryStageResult result = SetStopVelocity(p);
                if (result == RotaryStageResult.RET_SUCCESS)
                    _StopVelocity = p;
            }
        }

        /// <summary>
        /// Only an upper clamp of 5 is needed because the value is unsigned; 0 goes through
        /// unchanged.
        /// </summary>
        public uint PmcAccCoef
        {
            get { return _AccCoef; }
            private set
            {
                uint p = value;
                if (value > 5) p = 5;
                RotaryStageResult result = SetAccCoef(p);
                if (result == RotaryStageResult.RET_SUCCESS)
                    _AccCoef = p;
            }
        }
        public uint PmcDecCoef
        {
            get { return _DecCoef; }
            private set
            {
                uint p = value;
                if (value > 5) p = 5;
                RotaryStageResult result = SetDecCoef(p);
                if (result == RotaryStageResult.RET_SUCCESS)
                    _DecCoef = p;
            }
        }

        /// <summary>
        /// Starts continuous rotation at |speed|, in angle units per second, in the direction given
        /// by the sign; on success ts is the command's send time in ms.
        /// </summary>
        public RotaryStageResult StartMoveon(double speed, out double ts)
        {
            ts = 0;
            if (this.stage_speed != 0)
                return RotaryStageResult.RET_ON_MOVING;

            // Only a positive speed selects clockwise; zero and negative speeds both send
            // direction 0.
            this.PmcClockwiseMotion = (speed > 0);
            // Converted to steps per second: 10 with microstep 1 and StepAngle 0.02 gives 500, and
            // the PmcVelocity setter caps this at 16000.
            this.PmcVelocityDeg = speed;
            RotaryStageResult result;
            long ts_discard, ts_sent, ts_reply;
            result = this.SetVelocityMode(1, out ts_discard, out ts_sent, out ts_reply);
            ts = this.EstimateCmdTimeStamp(ts_discard, ts_sent, ts_reply);
            if (result == RotaryStageResult.RET_SUCCESS)
            {
                move_ts_start = ts;
                // Start equal to target is what isSpeedMode and OnMove use to recognise continuous
                // mode, which has no deceleration point.
                move_pos_start = move_pos_target = PmcCurrentPos;
                move_angle_start = move_angle_target = PmcCurrentAngle;
                timestamp_PmcPos = ts;
                // Round-trip time of the start command: reply time minus send time, in ms.
                commtime_PmcPos = SW2ms * ts_reply - ts;
                // Records the start sample, so the first poll in OnMove measures speed against the
                // starting position.
                AddTrack(ts);
                // The thread polls until it measures zero speed or the link stops being ready; the
                // highest priority keeps its polling close to the interval.
                Thread mt = new Thread(new ThreadStart(this.OnMove));
                mt.Priority = ThreadPriority.Highest;
                mt.Start();
            }

            return result;
        }
        
        /// <summary>
        /// Only switches velocity mode off; the OnMove thread ends later, once a poll measures zero
        /// speed.
        /// </summary>
        public RotaryStageResult StopMoveon()
        {
            RotaryStageResult result;
            long ts_discard, ts_sent, ts_reply;
            result = this.SetVelocityMode(0, out ts_discard, out ts_sent, out ts_reply);

            return result;
        }

        /// <summary>
        /// Starts a relative move of StepNum steps; zero steps are rejected and the sign of speed
        /// picks the direction.
        /// </summary>
        public RotaryStageResult StartMoveStep(double speed, uint StepNum, out double ts)
        {
            ts = 0;
            if (StepNum == 0)
                return RotaryStageResult.RET_ARGUMENT_ERR;
            if (this.stage_speed != 0)
                return RotaryStageResult.RET_ON_MOVING;

            PmcClockwiseMotion = (speed > 0);
            this.PmcVelocityDeg = speed;

            RotaryStageResult result;
            long ts_discard, ts_sent, ts_reply;
            result = this.MoveStep(StepNum, out ts_discard, out ts_sent, out ts_reply);
            ts = this.EstimateCmdTimeStamp(ts_discard, ts_sent, ts_reply);
            if (result == RotaryStageResult.RET_SUCCESS)
            {
                move_ts_start = ts;
                move_pos_start = PmcCurrentPos;
                // The target is the counter value expected when the move completes: from 1000, 500
                // steps backward give 500.
                if(speed<0) move_pos_target = PmcCurrentPos - (int)StepNum;
                else move_pos_target = PmcCurrentPos + (int)StepNum;
                timestamp_PmcPos = ts;
                commtime_PmcPos = SW2ms * ts_reply - ts;
                AddTrack(ts);
                Thread mt = new Thread(new ThreadStart(this.OnMove));
                mt.Priority = ThreadPriority.Highest;
                mt.Start();
            }

            return result;
        }

        /// <summary>
        /// Converts the angle into a step count and moves by it; the speed's sign is forced to
        /// follow the angle's sign.
        /// </summary>
        public RotaryStageResult StartMoveAngle(double speed, double angle, out double ts)
        {
            double angle_start = this.PmcCurrentAngle;

            // For example 90 with microstep 8 and StepAngle 0.02 gives round(36000) = 36000 steps;
            // an angle that rounds to 0 steps is rejected by StartMoveStep.
            uint StepNum = (uint)Math.Round(Math.Abs(angle) * PmcMicroStep / StepAngle);

            if (angle < 0)
            {
                speed = -Math.Abs(speed);
            }
            else
            {
                speed = Math.Abs(speed);
            }

            RotaryStageResult result = StartMoveStep(speed, StepNum, out ts);
            if (result == RotaryStageResult.RET_SUCCESS)
            {
                // The start angle is read before the command, and these two fields are only set
                // after the move has been accepted.
                move_angle_start = angle_start;
                move_angle_target = angle_start + angle;
            }

            return result;
        }


        /// <summary>
        /// Moves by the signed difference with no wrap-around: from 350 to 10 it moves -340, not
        /// +20.
        /// </summary>
        public RotaryStageResult StartMoveTo(double speed, double targetAngle, out double ts)
        {
            double offAng = targetAngle - PmcCurrentAngle;
            return StartMoveAngle(speed, offAng, out ts);
        }

        /// <summary>
        /// Sends the abort command and returns at once, without waiting for the stage to stop.
        /// </summary>
        public RotaryStageResult AbortMove()
        {
            RotaryStageResult result = AbortStep();

            return result;
        }


        public int stage_speed
        {
            get { return _stage_speed; }
            private set
            {
                _stage_speed = value;
                if(stage_speed == 0)
                {
                }
            }
        }
        /// <summary>
        /// Converts steps per second to angle units: 500 steps/s with StepAngle 0.02 and microstep
        /// 1 gives 10.
        /// </summary>
        public double stage_speedDeg { get { return stage_speed * StepAngle / PmcMicroStep; } }
        /// <summary>
        /// True while moving in continuous mode, where the start and target positions are equal.
        /// </summary>
        public bool isSpeedMode { get { return (stage_speed != 0) && (move_pos_start == move_pos_target); } }


        /// <summary>
        /// Runs on its own thread for each move, sharing the channel with callers through SendCmd's
        /// busy flag.
        /// </summary>
        private void OnMove()
        {
            move_status = RsMotionStatus.MOT_ACCELATING;
            move_ts_target = move_ts_dec = move_ts_acc = 0;
            // Empirical step counts for the acceleration and braking distances: at 500 steps/s,
            // acc coefficient 5 gives 4112.5*e^-3 ≈ 205 steps, and dec coefficient 4 gives ≈373,
            // plus 0.0011*500*100 = 55 for a 100 ms interval, making ≈428.
            double PmcAcc = (4100 + 0.025 * PmcVelocity) * Math.Exp(-0.6 * PmcAccCoef); 
            double PmcDec = (4100 + 0.025 * PmcVelocity) * Math.Exp(-0.6 * PmcDecCoef);
            PmcDec += 0.0011 * PmcVelocity * this.rs_tracks_interval; // 经验公式
            // Starting at 0 makes the first loop pass poll at once.
            double ms_last = 0; // Last time stamp prossessed

            do 
            {
                double ms_now = SW2ms * Stopwatch.GetTimestamp();
                double interval = ms_now - ms_last;
                // Polls only once a full interval has passed since the last poll attempt;
                // otherwise the else branch sleeps out the remainder.
                if (this.rs_tracks_interval < interval) // to prevent chash
                {

                    // update current pos
                    RotaryStageResult result = GetPmcCurrentPos(out long ts_0, out long ts_sent, out long ts_received);
                    ms_last = ms_now;
                    // continue in a do-while jumps to the loop condition; a failed read leaves
                    // stage_speed unchanged, so polling simply carries on.
                    if (result != RotaryStageResult.RET_SUCCESS) continue;

                    if (move_status == RsMotionStatus.MOT_ACCELATING)
                    {
                        // The acceleration phase ends once the stage has moved more than PmcAcc
                        // steps from the start.
                        if (Math.Abs(PmcCurrentPos - move_pos_start) > PmcAcc)
                        {
                            move_status = RsMotionStatus.MOT_STEADY;
                            move_pos_acc = PmcCurrentPos;
                            move_ts_acc = timestamp_PmcPos;
                            // Seeds the steady speed with the measured speed; later polls replace
                            // it with an average.
                            move_spd_steady = stage_speed;
                        }
                    }
                    else if (move_status == RsMotionStatus.MOT_STEADY)
                    {
                        // Only step moves, whose target differs from the start, enter
                        // deceleration; a continuous move stays steady until it stops.
                        if (move_pos_target != move_pos_start && Math.Abs(PmcCurrentPos - move_pos_target) < PmcDec)
                        {
                            move_status = RsMotionStatus.MOT_DECELATING;
                            move_pos_dec = PmcCurrentPos;
                            move_ts_dec = timestamp_PmcPos;
                        }
                        else
                        {
                            // Average speed since the end of acceleration: 1500 steps over 3000 ms
                            // gives 500 steps/s.
                            move_spd_steady = (PmcCurrentPos - move_pos_acc) * 1000 / (timestamp_PmcPos - move_ts_acc);
                        }
                    }
                    else if (move_status == RsMotionStatus.MOT_DECELATING)
                    {
                    }
                }
                else
                {
                    // Sleep till interval is reached.
                    Thread.Sleep((int)(this.rs_tracks_interval - interval));
                }
                
            } while (this.stage_speed != 0 && isReady);

            // Reports reaching the target only for an exact position match; continuous moves,
            // whose target is their start, normally end as MOT_HALT.
            if (PmcCurrentPos == move_pos_target)
            {
                move_status = RsMotionStatus.MOT_HALT_REACHED;
            }
            else
            {
                move_status = RsMotionStatus.MOT_HALT;
            }
            // The entry before the newest: with p_tracks 0 and 6000 slots this is 5999. When the
            // loop ends on zero speed, the newest sample showed no movement since this one, so its
            // time is taken as the arrival time.
            int next = (p_tracks + rs_tracks_len - 1) % rs_tracks_len;
            move_ts_target = rs_tracks[track_ts, next];
        }

        /// <summary>
        /// Estimates the step position at a ms timestamp, choosing the phase that ts falls in from
        /// the recorded boundaries and interpolating between buffered samples where the motion is
        /// not uniform.
        /// </summary>
        public int EstimatePosition(double ts)
        {
            // No move has started yet, so the latest read position is the only estimate.
            if (move_ts_start <= 0)
                return PmcCurrentPos;
            if (ts < move_ts_start)
                return move_pos_start;
            double lambda;
            int pos0, pos1, pos;
            double ts0, ts1;

            // The acceleration phase applies while its end is unknown or still later than ts.
            if (move_ts_acc <= 0 || ts < move_ts_acc) // 加速段
            {
                int ptrack = p_tracks;
                // Walks back from the newest sample to the first one older than ts, then
                // interpolates between it and the following sample.
                for (int i = 0; i < rs_tracks_len - 1; i++)
                {
                    int itr = (ptrack - 1 + rs_tracks_len) % rs_tracks_len;
                    if (rs_tracks[track_ts, itr] < ts)
                    {
                        pos0 = (int)rs_tracks[track_pos, itr];
                        ts0 = rs_tracks[track_ts, itr];
                        pos1 = (int)rs_tracks[track_pos, ptrack];
                        ts1 = rs_tracks[track_ts, ptrack];
                        // Linear interpolation: samples (1000 ms, 100) and (1100 ms, 150) give 125
                        // at 1050 ms. A ts newer than every sample gives lambda above 1,
                        // extrapolating from the last two samples: 175 at 1150 ms.
                        lambda = (ts - ts0) / (ts1 - ts0);
                        pos = (int)(pos0 * (1 - lambda) + pos1 * lambda);
                        return pos;
                    }
                    ptrack = itr;
                }

                // No buffered sample is older than ts, so interpolate from the move start to the
                // oldest sample scanned, or to the acceleration end if that comes first.
                pos0 = move_pos_start;
                ts0 = move_ts_start;
                pos1 = (int)rs_tracks[track_pos, ptrack];
                ts1 = rs_tracks[track_ts, ptrack];
                if (move_ts_acc > 0 && move_ts_acc < ts1)
                {
                    pos1 = move_pos_acc;
                    ts1 = move_ts_acc;
                }
                lambda = (ts - ts0) / (ts1 - ts0);
                pos = (int)(pos0 * (1 - lambda) + pos1 * lambda);
                return pos;
            }
            else if (move_ts_dec <= 0 || ts < move_ts_dec) // 匀速段
            {
                // The steady phase uses the constant-speed model: 1000 + 500 steps/s * 200 ms /
                // 1000 = 1100.
                double spos = move_pos_acc + (move_spd_steady * (ts - move_ts_acc)) / 1000;
                return (int)spos;
            }
            else if (move_ts_target <= 0 || ts < move_ts_target) // 减速段
            {
                int ptrack = p_tracks;
                for (int i = 0; i < rs_tracks_len - 1; i++)
                {
                    int itr = (ptrack - 1 + rs_tracks_len) % rs_tracks_len;
                    if (rs_tracks[track_ts, itr] < ts)
                    {
                        pos0 = (int)rs_tracks[track_pos, itr];
                        ts0 = rs_tracks[track_ts, itr];
                        pos1 = (int)rs_tracks[track_pos, ptrack];
                        ts1 = rs_tracks[track_ts, ptrack];
                        lambda = (ts - ts0) / (ts1 - ts0);
                        pos = (int)(pos0 * (1 - lambda) + pos1 * lambda);
                        return pos;
                    }
                    ptrack = itr;
                }

                // As in acceleration, the fallback interpolates from the deceleration start toward
                // the oldest sample scanned or the target, whichever time is earlier.
                pos0 = move_pos_dec;
                ts0 = move_ts_dec;
                pos1 = (int)rs_tracks[track_pos, ptrack];
                ts1 = rs_tracks[track_ts, ptrack];
                if (move_ts_target > 0 && move_ts_target < ts1)
                {
                    pos1 = move_pos_target;
                    ts1 = move_ts_target;
                }
                lambda = (ts - ts0) / (ts1 - ts0);
                pos = (int)(pos0 * (1 - lambda) + pos1 * lambda);
                return pos;
            }
            // At or after the arrival time the stage is taken to be at its last read position.
            return PmcCurrentPos;
        }

        /// <summary>
        /// Same conversion as PmcCurrentAngle, applied to the estimated position.
        /// </summary>
        public double EstimateAngle(double ts)
        {
            return _CurrentAngle0 + EstimatePosition(ts) * StepAngle / PmcMicroStep;
        }

        /// <summary>
        /// Writes the whole ring buffer as comma-separated lines of timestamp, position, angle,
        /// speed and speed in angle units; FileMode.Create overwrites, and exceptions are
        /// swallowed.
        /// </summary>
        public void SaveTracks(string fn)
        {
            try
            {
                FileStream fs = new FileStream(fn, FileMode.Create);
                StreamWriter sw = new StreamWriter(fs);
                // Starting one past the newest slot lists samples oldest first and ends with the
                // newest.
                int start = p_tracks;
                for (int i = 0; i < rs_tracks_len; i++)
                {
                    start = (start + 1) % rs_tracks_len;
                    string line = string.Format("{0}, {1}, {2}, {3}, {4}",
                        rs_tracks[track_ts, start],
                        rs_tracks[track_pos, start],
                        rs_tracks[track_angle, start],
                        rs_tracks[track_speed, start],
                        rs_tracks[track_speedDeg, start]);
                    sw.WriteLine(line);
                }
                sw.Close();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Advances first and then writes, so p_tracks always indexes the newest sample; the oldest
        /// sample is overwritten once the buffer is full.
        /// </summary>
        private void AddTrack(double ts)
        {
            p_tracks = (p_tracks + 1) % rs_tracks_len;
            this.rs_tracks[track_ts, p_tracks] = ts;
            this.rs_tracks[track_pos, p_tracks] = PmcCurrentPos;
            this.rs_tracks[track_angle, p_tracks] = PmcCurrentAngle;
            this.rs_tracks[track_speed, p_tracks] = stage_speed;
            this.rs_tracks[track_speedDeg, p_tracks] = stage_speedDeg;
        }

        /// <summary>
        /// Milliseconds per Stopwatch tick: with a frequency of 10,000,000 each tick is 0.0001 ms.
        /// </summary>
        private double SW2ms = 1000.0 / Stopwatch.Frequency;
        private int _CurrentPos = 0;
        /// <summary>
        /// The setter rewrites the controller's counter, only while ready and stopped, and on
        /// success stamps and records the sample; the getter returns the cached value.
        /// </summary>
        public int PmcCurrentPos
        {
            get { return _CurrentPos; }
            set
            {
                if (!isReady || (this.stage_speed != 0))
                    return;

                // Negative values wrap through the uint cast and come back signed when read
                // through GetPmcCurrentPos.
                RotaryStageResult result = SetPosition((uint)value, out long ts_0, out long ts_sent, out long ts_received);
                if (result == RotaryStageResult.RET_SUCCESS)
                {
                    _CurrentPos = value;
                    double ts = this.EstimateCmdTimeStamp(ts_0, ts_sent, ts_received);
                    this.timestamp_PmcPos = ts;
                    this.commtime_PmcPos = SW2ms * ts_received - ts;
                    AddTrack(ts);
                }
            }
        }

        /// <summary>
        /// Reads the counter, caches it signed, stamps it and estimates the speed against the
        /// previous sample before appending a new one.
        /// </summary>
        internal RotaryStageResult GetPmcCurrentPos(out long ts_0, out long ts_sent, out long ts_received)
        {
            uint pos;
            RotaryStageResult result = GetPosition(out pos, out ts_0, out ts_sent, out ts_received);
            if (result == RotaryStageResult.RET_SUCCESS)
            {
                _CurrentPos = (int)pos;
                double ts = this.EstimateCmdTimeStamp(ts_0, ts_sent, ts_received);
                this.timestamp_PmcPos = ts;
                this.commtime_PmcPos = SW2ms * ts_received - ts;
                // Estimate current speed
                int distance = _CurrentPos - (int)rs_tracks[track_pos, p_tracks];
                double dts = ts - rs_tracks[track_ts, p_tracks];
                // With no elapsed time the previous speed is kept rather than dividing by zero.
                if (dts > 0)
                {
                    stage_speed = (int)((distance * 1000.0) / dts);
                }
                AddTrack(ts);
            }
            return result;
        }

        /// <summary>
        /// Uses the moment the command finished sending, in ms; the start and reply tick counts are
        /// not used.
        /// </summary>
        private double EstimateCmdTimeStamp(long ts_0, long ts_sent, long ts_received)
        {
            // At this momont, we assume PMC deal the commands with the same speed. 
            // we can also estimated the speed by a sequence of command-response pairs, 
            // as the signal to noise ratio can be very low on the speed(several ms for a command).
            return SW2ms * ts_sent;
        }

        /// <summary>
        /// The angle offset that corresponds to counter value 0.
        /// </summary>
        private double _CurrentAngle0 = 0;
        public double PmcCurrentAngle
        {
            // For example an offset of 10 with counter 500, StepAngle 0.02 and microstep 1 gives
            // 10 + 10 = 20.
            get { return _CurrentAngle0 + _CurrentPos * StepAngle / PmcMicroStep; }
            set
            {
                if (!isReady || (this.stage_speed != 0))
                    return;

                // Storing the offset and then zeroing the counter makes the angle equal the
                // assigned value, provided the counter write succeeds.
                _CurrentAngle0 = value;
                PmcCurrentPos = 0;
            }
        }
        /// <summary>
        /// Refreshes the cached position, which PmcCurrentAngle derives from; no angle is returned.
        /// </summary>
        internal RotaryStageResult GetPmcCurrentAngle()
        {
            RotaryStageResult result = this.GetPmcCurrentPos(out long ts_discard, out long ts_sent, out long ts_received);
            return result;
        }

        private uint _Velocity = 0;
        /// <summary>
        /// Converts the cached step velocity to angle units per second.
        /// </summary>
        public double PmcVelocityDeg
        {
            get { return _Velocity * StepAngle / PmcMicroStep; }
            // Only the magnitude is kept; the direction goes through PmcClockwiseMotion.
            private set { PmcVelocity = (uint)(Math.Abs(value) * PmcMicroStep / StepAngle); }
        }
        internal RotaryStageResult GetPmcVelocityDeg(out double vel)
        {
            RotaryStageResult result = this.GetPmcVelocity(out uint v);
            vel = PmcVelocityDeg;
            return result;
        }

        /// <summary>
        /// Capped at 16000 steps/s, which is 320 angle units per second with StepAngle 0.02 and
        /// microstep 1.
        /// </summary>
        public uint PmcVelocity
        {
            get { return _Velocity; }
            private set
            {
                uint p = value;
                if (value > 16000) p = 16000;
                RotaryStageResult result = SetMaxVelocity(p);
                if (result == RotaryStageResult.RET_SUCCESS)
                    _Velocity = p;
            }
        }
        internal RotaryStageResult GetPmcVelocity(out uint vel)
        {
            RotaryStageResult result = this.GetMaxVelocity(out uint v);
            if (result == RotaryStageResult.RET_SUCCESS)
                _Velocity = v;

            vel = _Velocity;
            return result;
        }

        private bool _ClockwiseMotion = true;
        /// <summary>
        /// true is sent as 1 and false as 0; the cache changes only when the command succeeds.
        /// </summary>
        public bool PmcClockwiseMotion
        {
            get { return _ClockwiseMotion; }
            private set
            {
                uint d = 0;
                if (value) d = 1;
                RotaryStageResult result = this.SetDirection(d);
                if (result == RotaryStageResult.RET_SUCCESS)
                    _ClockwiseMotion = value;
            }
        }
        /// <summary>
        /// Derives the direction from bit 4 (0x10) of status register 2.
        /// </summary>
        internal RotaryStageResult GetPmcClockwiseMotion(out bool mov)
        {
            RotaryStageResult result = this.GetStatusReg2(out uint st);
            if (result == RotaryStageResult.RET_SUCCESS)
            {
                uint bit4 = st & 0x10;
                _ClockwiseMotion = bit4 != 0;
            }
            mov = _ClockwiseMotion;
            return result;
        }


        // Status bits, 0: busy, 1: velocity mode
        public bool PmcStatusBusy { get; private set; } = false;
        /// <summary>
        /// Busy is bit 0 of status register 1.
        /// </summary>
        internal RotaryStageResult GetPmcStatusBusy(out bool busy)
        {
            RotaryStageResult result = this.GetStatusReg1(out uint st);
            if (result == RotaryStageResult.RET_SUCCESS)
            {
                uint bit0 = st & 0x01;
                PmcStatusBusy = bit0 != 0;
            }
            busy = PmcStatusBusy;
            return result;
        }


        // Low level functions

        internal RotaryStageResult SetVelocityMode(uint vOn, out long ts_0, out long ts_sent, out long ts_received)
        {
            uint dat;
            // 1 switches continuous velocity mode on and 0 off; the timestamp overload lets the
            // start be stamped.
            const byte cmd = (byte)'N';
            return SendCmd(address_pmc, cmd, vOn, out dat, out ts_0, out ts_sent, out ts_received);
        }


        /// <summary>
        /// Relative move of StepNum steps, in the direction set beforehand.
        /// </summary>
        internal RotaryStageResult MoveStep(uint StepNum, out long ts_0, out long ts_sent, out long ts_received)
        {
            uint dat;
            const byte cmd = (byte)'s';
            return SendCmd(address_pmc, cmd, StepNum, out dat, out ts_0, out ts_sent, out ts_received);
        }

        /// <summary>
        /// Sent without timestamps; the reply data is ignored.
        /// </summary>
        internal RotaryStageResult AbortStep()
        {
            uint dat;
            const byte cmd = (byte)'I';
            return SendCmd(address_pmc, cmd, 0, out dat);
        }

        /// <summary>
        /// The byte widens to a parameter whose upper three bytes are zero.
        /// </summary>
        public RotaryStageResult IOWrite(byte GPOBits)
        {
            uint dat;
            const byte cmd = (byte)'y';
            return SendCmd(address_pmc, cmd, GPOBits, out dat);
        }

        public RotaryStageResult IORead(out uint GPIOBits)
        {
            const byte cmd = (byte)'x';
            return SendCmd(address_pmc, cmd, 0, out GPIOBits);
        }
        /// <summary>
        /// The controller returns the counter unsigned; callers cast it to int for signed
        /// positions.
        /// </summary>
        internal RotaryStageResult GetPosition(out uint nCurrentPos, out long ts_0, out long ts_sent, out long ts_received)
        {
            const byte cmd = (byte)'c';
            return SendCmd(address_pmc, cmd, 0, out nCurrentPos, out ts_0, out ts_sent, out ts_received);
        }

        /// <summary>
        /// Overwrites the controller's position counter with the given value.
        /// </summary>
        internal RotaryStageResult SetPosition(uint nCurrentPos, out long ts_0, out long ts_sent, out long ts_received)
        {
            uint dat;
            const byte cmd = (byte)'i';
            return SendCmd(address_pmc, cmd, nCurrentPos, out dat, out ts_0, out ts_sent, out ts_received);
        }

        public RotaryStageResult GetStatusReg1(out uint Status)
        {
            const byte cmd = (byte)'j';
            return SendCmd(address_pmc, cmd, 0, out Status);
        }

        public RotaryStageResult GetStatusReg2(out uint Status)
        {
            const byte cmd = (byte)'O';
            return SendCmd(address_pmc, cmd, 0, out Status);
        }

        internal RotaryStageResult SetDirection(uint bReverse)
        {
            uint dat;
            const byte cmd = (byte)'d';
            return SendCmd(address_pmc, cmd, bReverse, out dat);
        }

        internal RotaryStageResult SetMaxVelocity(uint Velocity)
        {
            uint dat;
            const byte cmd = (byte)'v';
            return SendCmd(address_pmc, cmd, Velocity, out dat);
        }

        internal RotaryStageResult GetMaxVelocity(out uint Velocity)
        {
            const byte cmd = (byte)'q';
            return SendCmd(address_pmc, cmd, 0, out Velocity);
        }

        internal RotaryStageResult GetFirmwareVersion(out uint retdata)
        {
            const byte cmd = (byte)'R';
            return SendCmd(address_pmc, cmd, 0, out retdata);
        }

        /// <summary>
        /// Sent to the current address; address_pmc is not updated here, so later commands still
        /// use the old address.
        /// </summary>
        public RotaryStageResult SetAddress(byte newAddress)
        {
            uint dat;
            const byte cmd = (byte)'w';
            return SendCmd(address_pmc, cmd, newAddress, out dat);
        }

        /// <summary>
        /// Neither the open port nor pmc_baud is changed here.
        /// </summary>
        public RotaryStageResult SetBaud(uint BaudNum)
        {
            uint dat;
            const byte cmd = (byte)'V';
            return SendCmd(address_pmc, cmd, BaudNum, out dat);
        }

        internal RotaryStageResult SetMicroStep(uint MicroStep)
        {
            uint dat;
            const byte cmd = (byte)'m';
            return SendCmd(address_pmc, cmd, MicroStep, out dat);
        }

        internal RotaryStageResult GetMicroStep(out uint MicroStep)
        {
            const byte cmd = (byte)'k';
            return SendCmd(address_pmc, cmd, 0, out MicroStep);
        }

        internal RotaryStageResult SetStartVelocity(uint StartVelocity)
        {
            uint dat;
            const byte cmd = (byte)'L';
            return SendCmd(address_pmc, cmd, StartVelocity, out dat);
        }

        internal RotaryStageResult SetStopVelocity(uint StopVelocity)
        {
            uint dat;
            const byte cmd = (byte)'S';
            return SendCmd(address_pmc, cmd, StopVelocity, out dat);
        }

        internal RotaryStageResult SetAccCoef(uint Coef)
        {
            uint dat;
            const byte cmd = (byte)'u';
            return SendCmd(address_pmc, cmd, Coef, out dat);
        }

        internal RotaryStageResult GetAccCoef(out uint Coef)
        {
            const byte cmd = (byte)'r';
            return SendCmd(address_pmc, cmd, 0, out Coef);
        }

        internal RotaryStageResult SetDecCoef(uint Coef)
        {
            uint dat;
            const byte cmd = (byte)'o';
            return SendCmd(address_pmc, cmd, Coef, out dat);
        }

        internal RotaryStageResult SetMaxCurrent(uint MaxCurrent)
        {
            uint dat;
            const byte cmd = (byte)'e';
            return SendCmd(address_pmc, cmd, MaxCurrent, out dat);
        }

        internal RotaryStageResult GetMaxCurrent(out uint MaxCurrent)
        {
            const byte cmd = (byte)'n';
            return SendCmd(address_pmc, cmd, 0, out MaxCurrent);
        }

        public RotaryStageResult SaveAllPara()
        {
            uint dat;
            const byte cmd = (byte)'t';
            return SendCmd(address_pmc, cmd, 0, out dat);
        }

        /// <summary>
        /// Every command and every reply is exactly this many bytes.
        /// </summary>
        private const int FRAMESIZE = 8;

        /// <summary>
        /// Convenience overload that discards the timestamps.
        /// </summary>
        internal RotaryStageResult SendCmd(int address, byte code, uint param, out uint retdata)
        {
            long ts_discard1, ts_discard2, ts_discard3;
            return SendCmd(address, code, param, out retdata, out ts_discard1, out ts_discard2, out ts_discard3);
        }

        /// <summary>
        /// Runs the raw exchange, then checks the reply frame and decodes its data bytes.
        /// </summary>
        internal RotaryStageResult SendCmd(int address, byte code, uint param, out uint retdata, out long ts_0, out long ts_sent, out long ts_received)
        {
            retdata = 0;
            RotaryStageResult result;
            byte[] reply;
            result = SendCmd(address, code, param, out reply, out ts_0, out ts_sent, out ts_received);
            if (result == RotaryStageResult.RET_SUCCESS)
            {
                // check tail
                byte tail = 0;
                // The checksum is the byte-wrapped sum of the first seven bytes.
                for (int i = 0; i < 7; i++)
                    tail += reply[i];

                // A valid reply starts 0xa5 0x7a, echoes the address and ends with the checksum.
                if (!(reply[0] == 0xa5 && reply[1] == 0x7a && reply[2] == address && reply[7] == tail))
                    return RotaryStageResult.RET_REPLY_BAD_FORMAT;

                // Bytes 3..6 are little-endian: 0xA0 0x8C 0x00 0x00 decode to 36000.
                for (int i = 6; i >= 3; i--)
                {
                    retdata = retdata << 8;
                    retdata |= reply[i];
                }
            }
            return result;
        }

        /// <summary>
        /// Performs one raw frame exchange; the reply array is returned unchecked.
        /// </summary>
        public RotaryStageResult SendCmd(int address, byte code, uint param, out byte[] reply, out long ts_0, out long ts_sent, out long ts_received)
        {
            ts_received = ts_sent = ts_0 = -1;  // the returned time stamps is useless in some cases...
            reply = new byte[FRAMESIZE];

            if (connect_type == (int)RsConnectType.CONNECT_OFFLINE)
                return RotaryStageResult.RET_NOT_CONNECTED;
            if (address < 0)
                return RotaryStageResult.RET_ADDRESS_ERR;

            // Frame layout: 0xa5, address, command code, four parameter bytes least significant
            // first, then the checksum.
            byte[] cmd = new byte[FRAMESIZE] { 0xa5, (byte)address, code, 0, 0, 0, 0, 0 };
            for (int i = 3; i < 7; i++)
            {
                cmd[i] = (byte)(param & 0xff);
                param = param >> 8;
            }
            // Byte addition wraps: a5 01 63 00 00 00 00 sums to 0x109, so the checksum byte is
            // 0x09.
            for (int i = 0; i < 7; i++)
                cmd[7] += cmd[i];


            // Wait for thread lock free
            if (bPmcIO)
            {
                // Waits up to about 30 ms for another exchange, such as the OnMove poll, to
                // release the channel.
                for (int i = 0; i < 30; i++)
                {
                    if (!bPmcIO) break;
                    Thread.Sleep(1);
                }
            }
            // Testing and setting the flag under the lock makes claiming the channel atomic; every
            // return after this point clears the flag again.
            lock (PmcIOLock)
            {
                // Still busy after the wait, so the command is refused without being sent.
                if (bPmcIO) return RotaryStageResult.RET_IO_CONFLICT;
                bPmcIO = true;
            }

            if (connect_type == (int)RsConnectType.CONNECT_COM_PORT)
            {
                // Send PMC Command int RS232 Protocol                
                try
                {
                    // Drains stale bytes, such as a late reply to a timed-out command, so they are
                    // not taken as this reply.
                    while (ComConnection.BytesToRead > 0)  // Clear Rx Buffer
                        ComConnection.Read(reply, 0, FRAMESIZE);

                    // Ticks before and after the write; ts_sent becomes the command time through
                    // EstimateCmdTimeStamp.
                    ts_0 = Stopwatch.GetTimestamp();
                    ComConnection.Write(cmd, 0, FRAMESIZE);
                    ts_sent = Stopwatch.GetTimestamp();

                    int readBytes;
                    for (int i = 0; i < FRAMESIZE;)
                    {
                        ts_received = Stopwatch.GetTimestamp();
                        // A missing reply after pmc_timeout ms is reported as an address error.
                        if (SW2ms * (ts_received - ts_sent) > pmc_timeout)
                        {
                            // 超时处理
                            bPmcIO = false;
                            return RotaryStageResult.RET_ADDRESS_ERR;
                        }

                        if (ComConnection.BytesToRead == 0)
                        {
                            Thread.Sleep(1);
                            continue;
                        }

                        // Partial reads accumulate until all eight bytes have arrived.
                        readBytes = ComConnection.Read(reply, i, FRAMESIZE - i);
                        i += readBytes;
                    }
                    bPmcIO = false;
                    ts_received = Stopwatch.GetTimestamp();
                    return RotaryStageResult.RET_SUCCESS;
                }
                catch (Exception)
                {
                    // Get address or communication failed
                    bPmcIO = false;
                    return RotaryStageResult.RET_ADDRESS_ERR;
                }
            }
            else if (connect_type == (int)RsConnectType.CONNECT_NET_TCP)
            {
                // Send PMC command in TCP protocol
                try
                {
                    // Discards unread TCP data for the same reason as the serial drain.
                    while (TcpConnection.Available > 0)  // Clear RX Buffer
                        NetStream.Read(reply, 0, FRAMESIZE);

                    ts_0 = Stopwatch.GetTimestamp();
                    NetStream.Write(cmd, 0, FRAMESIZE);
                    ts_sent = Stopwatch.GetTimestamp();

                    // Waits in 3 ms steps until any data arrives or the timeout passes.
                    while (TcpConnection.Available == 0)
                    {
                        ts_received = Stopwatch.GetTimestamp();
                        if (SW2ms * (ts_received - ts_sent) > pmc_timeout)
                        {
                            // 超时处理
                            bPmcIO = false;
                            return RotaryStageResult.RET_ADDRESS_ERR;
                        }
                        Thread.Sleep(3);
                    }

                    // A single read; if the reply arrives split and fewer than eight bytes are
                    // present, the result is RET_REPLY_SHORT_FRMAE.
                    int readBytes = NetStream.Read(reply, 0, FRAMESIZE);
                    bPmcIO = false;
                    ts_received = Stopwatch.GetTimestamp();

                    if (readBytes < FRAMESIZE)
                        return RotaryStageResult.RET_REPLY_SHORT_FRMAE;
                    return RotaryStageResult.RET_SUCCESS;
                }
                catch (Exception)
                {
                    // Get address or communication failed
                    bPmcIO = false;
                    return RotaryStageResult.RET_ADDRESS_ERR;
                }
            }

            // Reached only if the connection type matches neither transport.
            bPmcIO = false;
            return RotaryStageResult.RET_NOT_CONNECTED;
        }

        /// <summary>
        /// Marks the channel as in use for one whole exchange; the lock only guards claiming it.
        /// </summary>
        private bool bPmcIO;
        private readonly object PmcIOLock = new object();
        private SerialPort ComConnection;
        private TcpClient TcpConnection;
        private NetworkStream NetStream;
        private IPEndPoint Remote;

    }
}
