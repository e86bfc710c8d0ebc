/*
 * Paints the state of a RotaryStageComm either as a circular angle dial or as a scrolling
 * speed-versus-time plot. SetDisplay binds the source and picks the mode. Each Paint copies the
 * source's angle, speed, connection, motion status and track ring buffer into private fields, then
 * calls one drawing method, so the picture is only as fresh as the last Invalidate. The speed plot
 * walks the ring buffer backward from the newest index and keeps a running speed maximum and
 * minimum across repaints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Diagnostics;

namespace RotaryStage
{
    /// <summary>
    /// Display component for showing PMC and RS in a circle or plot during and after motion.
    /// 显示 RotaryStageComm 组件类型的参数。绘制 转台运行时和运行后的 PMC/RS 角度转台状态或一段时间内的角速度曲线。
    /// On a circlur PMC/RS panel, the current angle (R:90 at right, -R:270 at left, R,-R: +-180 downside), the target move angle,
    /// and the current angle velocity are displayed.
    /// On a speed plot panel, current move status, current and target positions, and speed curve are displayed.
    /// 
    /// 各项显示参数自动从 src 内的相应变量复制。plot_time 设为 0 时不会改变曲线绘制时长。
    /// </summary>
    public partial class RotaryStageStatusDisplay : UserControl
    {
        #region 成员

        private RotaryStageComm rsc = null;

        #endregion

        #region 公开接口方法

        /// <summary>
        /// Associate with an RSC and configure the display mode
        /// </summary>
        /// <param name="src">依附的 RSC 组件对象</param>
        /// <param name="draw_panel">Panel type number to draw: 0 means circle panel(default), 1:speed plot panel</param>
        /// <param name="plot_time">时间跨度长度，单位：秒。</param>
        public void SetDisplay(RotaryStageComm src, int draw_panel = 0, int plot_time = 60) {

            // Only a reference is stored, and values are read from src at each repaint. A
            // draw_panel of 1 selects the speed plot and any other value the dial. A plot_time of
            // 0 or less keeps the previous span.
            rsc = src;
            DrawPanel = draw_panel;
            if (plot_time > 0) PlotSpan = plot_time;
        }

        #endregion

        #region 私有数据
        private int DrawPanel = 0;
        private int PlotSpan = 60;
        private double AngleCurrent = 0.0;         //转台实际角度
        private double AngleTarget = 0.0;           //转台目标角度
        private Boolean bMoving = false;
        private int ConnectType = 0;
        private double SpeedCurrent = 0.0;         //转台实际角速度
        /// <summary>
        /// Both start at 0 and are widened only inside DrawSpeedPlot, never reset. The plot's scale
        /// and dashed lines therefore cover every speed seen since construction, and zero always
        /// lies between them.
        /// </summary>
        private double SpeedMax = 0.0;         //转台最大角速度
        private double SpeedMin = 0.0;         //转台最小角速度
        /// <summary>
        /// Copies of the source's ring-buffer length, array and newest-sample index, refreshed at
        /// each paint.
        /// </summary>
        int rs_tracks_len;
        private double[,] rs_tracks;
        int p_rs_tracks;

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; with a Frequency of 10,000,000, one tick is
        /// 0.0001 ms.
        /// </summary>
        double SW2ms = 1000.0 / Stopwatch.Frequency;
        RsMotionStatus move_status = RsMotionStatus.MOT_ERROR;

        #endregion

        /// <summary>
        /// 控件的构造器
        /// </summary>
        public RotaryStageStatusDisplay() {

            // DoubleBuffered is a protected Control property, so it is set through reflection
            // after the designer setup. Painting then goes to an off-screen buffer first.
            InitializeComponent();    //组件的初始化函数

            //抗闪烁
            this.GetType().GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance).SetValue(this,
                true, null);
        }


        /// <summary>
        /// 重绘圆形表盘，角度，速度曲线
        /// </summary>
        private void RotaryStageStatusDisplay_Paint(object sender, PaintEventArgs e) {

            // With no source bound, the fields keep their last values (initially zeros and
            // MOT_ERROR) and the panel still paints.
            if (rsc != null) {
                AngleCurrent = rsc.PmcCurrentAngle;
                AngleTarget = rsc.move_angle_target;
                // Moving is taken from stage_speed being non-zero, while the displayed speed comes
                // from stage_speedDeg. Moving turns the text red in both modes.
                bMoving = (rsc.stage_speed != 0);
                ConnectType = rsc.connect_type;
                SpeedCurrent = rsc.stage_speedDeg;

                rs_tracks_len = rsc.rs_tracks_len;
                rs_tracks = rsc.rs_tracks;
                p_rs_tracks = rsc.p_tracks;
                move_status = rsc.move_status;
            }

            if (DrawPanel == 1)
                DrawSpeedPlot(e.Graphics);
            else
                DrawAnglePanel(e.Graphics);
        }


        #region 绘图方法

        /// <summary>
        /// 刷新圆表盘。
        /// </summary>
        /// <param name="g"></param>
        private void DrawAnglePanel(Graphics g) {
            BackColor = SystemColors.Control;

            float x1, y1, x2, y2;

            // dgrd is π/180, about 0.01745 rad per degree.
            double dgrd = 2 * Math.PI / 360.0;        //dgrd:  degree 1度所表示的弧度rad数

            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color cBG = Color.Black, cCircle = Color.White;
            Color cMajor = Color.Cyan, cMinor = Color.Blue;
            Color cNeedle = Color.Blue, cIndicator = Color.Yellow;
            Color cTextFwd = Color.White, cTextNum = Color.White;

            if (bMoving)
                cTextFwd = Color.Red;

            float w = this.Width;
            float h = this.Height;
            // The dial fits the shorter side and is centred; for a 200×200 control, side is 199
            // and lx, ly are 0.5.
            float side = Math.Min(w, h) - 1;       //中间空白处的边长
            float xc = w / 2f;
            float yc = h / 2f;

            float lx = (w - side) / 2;       // 中间空白上方的x坐标
            float ly = (h - side) / 2;       // 中间空白左边的y坐标

            g.FillEllipse(new SolidBrush(cBG), lx, ly, side, side);       // 填充 ，纯黑背景

            Pen pen = new Pen(new SolidBrush(cCircle), 2f);
            float s_e = side * 0.01f;
            g.DrawEllipse(pen, lx + s_e, ly + s_e, side - s_e * 2, side - s_e * 2);     // 白色圆周线

            float R = side * 0.48f;     //父圆环半径
            float rMajor = side * 0.42f;
            float rMinor = side * 0.44f;
            float rText = side * 0.46f;
            for (int i = 0; i < 360; i = i + 30)         //画父圆周的12个青色主刻度线
            {
                // Points use x = xc + r·sin θ and y = yc − r·cos θ, so 0° is at the top and angles
                // run clockwise on screen. For example, 90° lands at (xc + r, yc) and 180° at the
                // bottom.
                x2 = xc + R * (float)Math.Sin(i * dgrd);
                y2 = yc - R * (float)Math.Cos(i * dgrd);
                pen = new Pen(new SolidBrush(cMajor), 2f);
                x1 = xc + rMajor * (float)Math.Sin(i * dgrd);
                y1 = yc - rMajor * (float)Math.Cos(i * dgrd);
                g.DrawLine(pen, x1, y1, x2, y2);
            }
            // Only multiples of 10 draw: multiples of 30 as cyan ticks from 0.42·side out to R,
            // the rest as blue ticks from 0.44·side. Steps at 5, 15, 25 and so on draw nothing.
            for (int i = 0; i < 360; i = i + 5)       //画父圆周的主刻度线和深蓝色次刻度线
            {
                x2 = xc + R * (float)Math.Sin(i * dgrd);
                y2 = yc - R * (float)Math.Cos(i * dgrd);
                if (i % 30 == 0) {
                    pen = new Pen(new SolidBrush(cMajor), 2f);
                    x1 = xc + rMajor * (float)Math.Sin(i * dgrd);
                    y1 = yc - rMajor * (float)Math.Cos(i * dgrd);
                    g.DrawLine(pen, x1, y1, x2, y2);
                } else if (i % 10 == 0) {
                    pen = new Pen(new SolidBrush(cMinor), 2f);
                    x1 = xc + rMinor * (float)Math.Sin(i * dgrd);
                    y1 = yc - rMinor * (float)Math.Cos(i * dgrd);
                    g.DrawLine(pen, x1, y1, x2, y2);
                }
            }

            string degreeDis = "  0°";                 //显示0度角位置
            float ssize = side * 0.05f;
            Font ftD = new Font(new FontFamily("Times New Roman"), ssize, FontStyle.Bold, GraphicsUnit.Pixel);
            var brushD = new SolidBrush(cTextFwd);
            var formatD = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(degreeDis, ftD, brushD, xc, yc - side * 0.4f, formatD);

            // The centre text shows the angle to four decimals above the speed to two.
            degreeDis = string.Format("{0:F4}°\n", AngleCurrent);                 //显示角度
            degreeDis += string.Format("{0:F2}°/s", SpeedCurrent);                 //显示速度
            ssize = side * 0.06f;
            ftD = new Font(new FontFamily("Times New Roman"), ssize, FontStyle.Underline, GraphicsUnit.Pixel);
            brushD = new SolidBrush(cTextFwd);
            formatD = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(degreeDis, ftD, brushD, xc, yc, formatD);

            //显示运动目标方向和当前角度方向
            pen = new Pen(cIndicator, 4.0f);
            pen.EndCap = LineCap.ArrowAnchor;
            float r0 = side * 0.20f;            //指针长度
            // The yellow arrow points to the target angle, running from 0.20·side to the
            // major-tick radius. The white arrow below shows the current angle and reaches the
            // outer ring R.
            x1 = xc + r0 * (float)Math.Sin(AngleTarget * dgrd);
            y1 = yc - r0 * (float)Math.Cos(AngleTarget * dgrd);
            x2 = xc + rMajor * (float)Math.Sin(AngleTarget * dgrd);
            y2 = yc - rMajor * (float)Math.Cos(AngleTarget * dgrd);
            g.DrawLine(pen, x1, y1, x2, y2);
            pen = new Pen(cTextNum, 4.0f);
            pen.EndCap = LineCap.ArrowAnchor;
            float r1 = side * 0.16f;            //指针长度
            x1 = xc + r1 * (float)Math.Sin(AngleCurrent * dgrd);
            y1 = yc - r1 * (float)Math.Cos(AngleCurrent * dgrd);
            x2 = xc + R * (float)Math.Sin(AngleCurrent * dgrd);
            y2 = yc - R * (float)Math.Cos(AngleCurrent * dgrd);
            g.DrawLine(pen, x1, y1, x2, y2);

            // GDI+ arc angles are measured clockwise from the positive x axis, so subtracting 90
            // maps the dial's top-zero angle onto them. For example, AngleCurrent 0 starts the arc
            // at −90, the top.
            float degStart = (float)AngleCurrent - 90.0f;
            float sweep = 10;
            // The 10° arc follows the sign of the speed and shrinks to zero sweep when the stage
            // is stopped.
            if (SpeedCurrent == 0) sweep = 0;
            else if (SpeedCurrent < 0) sweep = -sweep;

            pen = new Pen(Color.Orange, 4.0f);
            pen.EndCap = LineCap.ArrowAnchor;
            float r2 = side * 0.45f;
            g.DrawArc(pen, xc - r2, yc - r2, r2 * 2, r2 * 2, degStart, sweep);     // 从当前角度起，沿转动方向画10度弧线。
        }

        private void DrawSpeedPlot(Graphics g) {
            BackColor = Color.Black;
            Color colorCyan = Color.Cyan, colorYellow = Color.Yellow;
            Color colorOrange = Color.Orange;
            Color textColor = Color.White;

            if (bMoving)
                textColor = Color.Red;


            // For a 200×200 control, h0 = 40, wR = 196, h1 = 190 and yN = 30. The time axis then
            // sits at yT = 110, midway between yN and h1.
            float side = Math.Min(Width, Height);
            float h0 = side * 0.2f;                 //绘图区顶端，左右边距
            float wR = Width * 0.98f;
            float h1 = Height * 0.95f;                //绘图区底端
            float yN = side * 0.15f;     //x轴指示高度,文字高度
            float xA = h0;                          //y轴q起始位置
            float yT = (h1 + yN) / 2;  //时间轴y值

            // 绘制时间轴
            Pen pen = new Pen(new SolidBrush(colorCyan), 3.0f);
            pen.EndCap = LineCap.ArrowAnchor;
            g.DrawLine(pen, h0, yT, wR, yT);
            // The vertical axis runs from bottom to top, so its arrow points up.
            g.DrawLine(pen, xA, h1, xA, yN);

            // 绘制速度值
            pen = new Pen(new SolidBrush(colorYellow), 1.0f);
            // k0 is at least 1 deg/s, so the scale never divides by zero before any speed has been
            // seen. With the sizes above and k0 = 1, k1 = 160 / 1 / 2 × 0.95 = 76 pixels per
            // deg/s.
            double k0 = Math.Max(Math.Max(Math.Abs(SpeedMax), Math.Abs(SpeedMin)), 1.0);
            double k1 = (h1 - yN) / k0 / 2.0 * 0.95;
            // k2 is in pixels per millisecond: (196 − 40) / 60 / 1000 ≈ 0.0026, so 60 s spans the
            // 156-pixel plot width.
            double k2 = (wR - h0) / PlotSpan / 1000.0f;

            if (rs_tracks != null) {

                int p_track = p_rs_tracks;
                double tms1 = rs_tracks[rsc.track_ts, p_track];
                double d1 = rs_tracks[rsc.track_speedDeg, p_track];
                if (SpeedMax < d1) SpeedMax = d1;
                if (SpeedMin > d1) SpeedMin = d1;

                // Sample ages are measured against the current Stopwatch time in ms, so track
                // timestamps must be on that same scale. For example, a sample 30 s old lands at x
                // = 196 − 30000 × 0.0026 = 118.
                double tms2 = SW2ms * Stopwatch.GetTimestamp();
                double x1 = wR - (tms2 - tms1) * k2;            // 从画面右端的当前时刻向左表示当前和过去。k2为时间缩放比
                double y1 = yT - d1 * k1;          // 以时间轴为零速度基线
                for (int i = 1; i < rs_tracks_len; ++i) {
                    tms1 = rs_tracks[rsc.track_ts, p_track];
                    d1 = rs_tracks[rsc.track_speedDeg, p_track];
                    // Extremes found here change k1 only on the next paint, since k1 was computed
                    // before the loop.
                    if (SpeedMax < d1) SpeedMax = d1;
                    if (SpeedMin > d1) SpeedMin = d1;
                    double x2 = wR - (tms2 - tms1) * k2;
                    double y2 = yT - d1 * k1;
                    // Once a sample falls left of the vertical axis, meaning it is older than
                    // PlotSpan, the walk stops.
                    if (x2 < h0) {
                        break;
                    }
                    g.DrawLine(pen, (float)x1, (float)y1, (float)x2, (float)y2);
                    x1 = x2;
                    y1 = y2;
                    // With rs_tracks_len 100, index 0 steps back to 99.
                    p_track = (p_track + rs_tracks_len - 1) % rs_tracks_len;   // 相当于 --p_track; （实际是向右翻帧，本身无需插帧，因为新旧帧重叠的部分对应着一样的tms1)
                }
            }

            // 绘制最大速度、最小速度
            pen = new Pen(new SolidBrush(colorOrange), 1.0f);
            pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
            // Dashed lines mark the running SpeedMax and SpeedMin at the current scale.
            var yk1 = yT - SpeedMax * k1;
            g.DrawLine(pen, h0, (float)yk1, wR, (float)yk1);
            var yk2 = yT - SpeedMin * k1;
            g.DrawLine(pen, h0, (float)yk2, wR, (float)yk2);

            /* 坐标和值的显示格式控制
             * 在panel描述字符串文字中加入  \r\n  为换行
             * 为对齐方式，Alignment (水平向)和 LineAlignment （垂直向）,设定nearm,center,far选项 */
            string s2g;

            // Connection types 1, 2 and 3 show COM, TCP and UDP, and anything else shows off-line.
            // An accelerating, steady or decelerating motion status replaces that word.
            s2g = " off-line ";
            if (ConnectType == 1) s2g = " on COM   ";
            else if (ConnectType == 2) s2g = " on TCP   ";
            else if (ConnectType == 3) s2g = " on UDP   ";
            if (move_status == RsMotionStatus.MOT_ACCELATING) s2g = "Accelating"; else if(move_status == RsMotionStatus.MOT_STEADY) s2g = "Steady Mov"; else if (move_status == RsMotionStatus.MOT_DECELATING) s2g = "Decelating";
            s2g += "    ";
            s2g += string.Format("当前角{0,8:F2}°\n", AngleCurrent);                              //注意{0,5:F2}中的逗号是提示字段宽度，非显示值的千分位！
            s2g += string.Format("{0,6:F2}°/s   ", SpeedCurrent);
            s2g += string.Format("目标角{0,8:F2}°", AngleTarget);

            float s_cap = side * 0.05f;
            Font font2g = new Font(new FontFamily("宋体"), s_cap, FontStyle.Regular, GraphicsUnit.Pixel);
            var brush2g = new SolidBrush(textColor);
            var format2g = new StringFormat() { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Near };
            g.DrawString(s2g, font2g, brush2g, 1f, 2f, format2g);

            s2g = string.Format("{0:F2}", SpeedMax);
            format2g = new StringFormat() { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near };
            // The max label is right-aligned to end at the vertical axis with its top on the max
            // line. The min label's bottom sits on the min line, so both labels stay outside the
            // band between the lines.
            g.DrawString(s2g, font2g, brush2g, xA, (float)yk1, format2g);

            s2g = string.Format("{0:F2}", SpeedMin);
            format2g = new StringFormat() { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Far };
            g.DrawString(s2g, font2g, brush2g, xA, (float)yk2, format2g);


        }
        #endregion
    }
}
