// Stand-in for the PMC stepper controller of the rotary stage behind its network DTU (TCP), for machines without the device.
// It takes the 8-byte frames that RotaryStageComm.SendCmd writes (0xa5, address, code, parameter low byte first, sum),
// answers only its own address with 0xa5, 0x7a, address, 4 data bytes low first, sum, and keeps the motor's state:
// the position moves with the clock at the set velocity (steps/s) in the set direction, the first step at once,
// up to the target of an 's' move, or on in velocity mode until 'N' 0 or 'I'.
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public class PmcStageStub : TcpStandIn
    {
        private byte address;
        private uint microStep = 16, velocity = 800, maxCurrent = 2000, accCoef;
        private uint gpio;
        private int direction = 1;
        private int pos, pos0;
        private long steps;          // steps of the current move, -1 in velocity mode
        private bool moving;
        private readonly Stopwatch t0 = new Stopwatch();

        public PmcStageStub(int port, byte address = 1)
            : base(port)
        {
            this.address = address;
        }

        protected override void Serve(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            var frame = new byte[8];
            try
            {
                while (true)
                {
                    for (int got = 0; got < 8;)
                    {
                        int n = stream.Read(frame, got, 8 - got);
                        if (n <= 0) throw new SocketException();
                        got += n;
                    }
                    byte sum = 0;
                    for (int i = 0; i < 7; i++) sum += frame[i];
                    if (frame[0] != 0xa5 || frame[7] != sum || frame[1] != address)
                        continue;
                    uint param = BitConverter.ToUInt32(frame, 3);
                    uint data;
                    lock (this) data = Execute((char)frame[2], param);
                    var reply = new byte[8] { 0xa5, 0x7a, frame[1], 0, 0, 0, 0, 0 };
                    BitConverter.GetBytes(data).CopyTo(reply, 3);
                    for (int i = 0; i < 7; i++) reply[7] += reply[i];
                    stream.Write(reply, 0, 8);
                }
            }
            catch (Exception) { }
            client.Close();
        }

        private uint Execute(char code, uint param)
        {
            switch (code)
            {
                case 'c': return (uint)Position();
                case 'i': if (!moving) pos = (int)param; break;
                case 's': if (!moving) Start(param); break;
                case 'N': if (param == 0) Halt(); else if (!moving) Start(-1); break;
                case 'I': Halt(); break;
                case 'd': direction = param == 1 ? 1 : -1; break;
                case 'v': velocity = param; break;
                case 'q': return velocity;
                case 'm': microStep = param; break;
                case 'k': return microStep;
                case 'R': return 41162;
                case 'e': maxCurrent = param; break;
                case 'n': return maxCurrent;
                case 'u': accCoef = param; break;
                case 'r': return accCoef;
                case 'j': Position(); return (moving ? 1u : 0) | (moving && steps < 0 ? 2u : 0);
                case 'O': return direction > 0 ? 0x10u : 0;
                case 'y': gpio = param; break;
                case 'x': return gpio;
                case 'w': address = (byte)param; break;
            }
            return 0;
        }

        private void Start(long count)
        {
            pos0 = pos;
            steps = count;
            moving = velocity > 0 && count != 0;
            t0.Restart();
        }

        private int Position()
        {
            if (!moving) return pos;
            long n = (long)(velocity * t0.Elapsed.TotalSeconds) + 1;
            if (steps >= 0 && n >= steps)
            {
                n = steps;
                moving = false;
            }
            pos = pos0 + direction * (int)n;
            return pos;
        }

        private void Halt()
        {
            Position();
            moving = false;
        }
    }
}
