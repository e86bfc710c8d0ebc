/*
 * Drives a scan from the form. A 300 ms timer polls ScannerControl.LidarStatus into the status box
 * and repaints RSDisplay from ScannerControl.pmc. The scan button parses the command box and then
 * calls InitDataSource, SetCommands and StartScan in that order, stopping at the first failure.
 * The command text can be saved to and reloaded from ScanCmds.txt in the working directory.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Lidar3DScanner
{
    /// <summary>
    /// 3D激光雷达扫描器的UI程序。整合操作激光雷达装置的扫描控制类和转台控制器显示面板类。
    /// </summary>
    public partial class Form1 : Form
    {

        /// <summary>
        /// 窗体文件的构造器。初始化窗体元素，启动状态刷新定时器。
        /// </summary>
        public Form1()
        {
            InitializeComponent();    //组件的初始化函数

            timerMain.Interval = 300;
            timerMain.Start();
        }

        private void timerMain_Tick(object sender, EventArgs e)
        {
            // Status -1 reads off-line and 0 idle, while 1 to 3 append the current command. Any
            // other value leaves the previous text in place until the next tick.
            switch (ScannerControl.LidarStatus)
            {
                case -1:
                    textStatus.Text = "Off-line";
                    break;
                case 0:
                    textStatus.Text = "3D LiDAR Idle";
                    break;
                case 1:
                    textStatus.Text = "Ending \r\n" + ScannerControl.GetCurrentCmd();
                    break;
                case 2:
                    textStatus.Text = "Commanding \r\n" + ScannerControl.GetCurrentCmd();
                    break;
                case 3:
                    textStatus.Text = "Scanning \r\n" + ScannerControl.GetCurrentCmd();
                    // Only while status is 3 is commMon asked to repaint.
                    ScannerControl.commMon.Invalidate();
                    break;
            }
            // The check box picks the RSDisplay mode, 0 for the dial and 1 for the speed plot, and
            // a 60 s plot span is passed again on every tick.
            int draw_panel = 0;
            if (checkPanelSpeedPlot.Checked) draw_panel = 1;

            RSDisplay.SetDisplay(ScannerControl.pmc, draw_panel, 60);
            RSDisplay.Invalidate();
        }

        #region 事件方法

        private void btnPositioning_Click(object sender, EventArgs e)
        {
            Location = new Point(0, 0);
        }

        private void btnHalt_Click(object sender, EventArgs e)
        {
            ScannerControl.AbortScan();
        }

        private void btnScan_Click(object sender, EventArgs e)
        {
            int data_src = 1;
            try
            {
                // A non-numeric entry keeps the default 1, and values below 1 are raised to 1. For
                // example, "0" and "abc" both become 1, which is written back to the box.
                data_src = int.Parse(textSrcID.Text);
            }
            catch (Exception) { }

            if (data_src < 1) data_src = 1;
            textSrcID.Text = data_src.ToString();

            bool iReturn = ScannerControl.InitDataSource(data_src, checkIntensity.Checked, checkMultiEcho.Checked);
            if (!iReturn)
            {
                if (ScannerControl.LidarStatus < 0)
                    MessageBox.Show("初始化失败，请先连接设备。", "Error");
                else
                    MessageBox.Show("初始化失败，可考虑换个数据源ID。", "Error");
                return;
            }

            // 解析 commands 文本框
            string[] lines = textCmds.Text.Split(new char[]{'\n'}, System.StringSplitOptions.RemoveEmptyEntries);
            // Lines are split on '\n' only, so each keeps a trailing '\r', which double.Parse
            // accepts as trailing whitespace. Each surviving line takes one column, so a bad line
            // still occupies a slot, holding zeros.
            double[,] cmd_lists = new double[3, lines.Length];  //0 is angle , 1 means speed, 2 indicates to location
            for (int i = 0; i < lines.Length; ++i)
            {
                // ASCII and full-width commas both separate fields, and fields after the second
                // are ignored. A line with a single field gets angle and speed 0.
                string[] ang_speed = lines[i].Split(new char[] { ',', '，' });
                if (ang_speed.Length < 2) {
                    cmd_lists[0, i] = cmd_lists[1, i] = 0;
                    continue;
                }


                try
                {
                    string ang = ang_speed[0].TrimStart();
                    // An empty angle field makes ang[0] throw, landing in the catch below. A
                    // leading '@' sets row 2 to 0 and parses the rest: "@90，5" gives angle 90,
                    // speed 5, flag 0, while "180,10" gives 180, 10, flag 1.
                    if (ang[0] == '@') {
                        cmd_lists[2, i] = 0;
                        cmd_lists[0, i] = double.Parse(ang.Substring(1));
                    }
                    else {
                        cmd_lists[2, i] = 1;
                        cmd_lists[0, i] = double.Parse(ang);
                    }
                    cmd_lists[1, i] = double.Parse(ang_speed[1]);
                }
                catch (Exception)
                {
                    // A parse failure zeroes angle and speed but keeps any flag already written
                    // for that line.
                    cmd_lists[0, i] = cmd_lists[1, i] = 0;
                }
            }


            // A return of 0 means nothing runnable, and a negative value enters the retry loop
            // below. Only a positive count goes straight on to StartScan.
            int sz = ScannerControl.SetCommands(cmd_lists, false, this.checkSaveData.Checked);
            if (sz == 0) {
                MessageBox.Show("没有可执行的指令。", "Error");
                return;
            }
            while (sz < 0) {     // 指令最末的点数为-1表示未找到 3D 显示的应用程序。这种弹窗警告可以通过修改 checkSaveData 选项提前取消。
                DialogResult dr = MessageBox.Show("未找到3D显示程序，是否重试？取消则不扫描。", "Warning", MessageBoxButtons.YesNoCancel);
                // No starts the scan despite the warning, and Cancel returns without scanning. Yes
                // calls SetCommands again with the same list.
                if (dr == DialogResult.No) {
                    break;
                }
                else if (dr == DialogResult.Cancel)
                    return;
                sz = ScannerControl.SetCommands(cmd_lists, false, this.checkSaveData.Checked);
            }

            iReturn = ScannerControl.StartScan();
            if (!iReturn)
            {
                if (ScannerControl.LidarStatus == -1)
                    MessageBox.Show("启动失败，请先连接设备。", "Error");
                else
                    MessageBox.Show("启动失败。是不是正在扫描？", "Error");
            }
        }

        private void btnLoadCmds_Click(object sender, EventArgs e)
        {
            try {
                textCmds.Text = System.IO.File.ReadAllText("ScanCmds.txt");
            } catch (Exception) { }
        }

        private void btnSaveCmds_Click(object sender, EventArgs e)
        {
            const string filename = "ScanCmds.txt";
            try {
                // FileMode.Create truncates an existing file. The newline added by WriteLine
                // becomes an empty line that the scan parser drops on reload.
                using (FileStream outStream = new FileStream(filename, FileMode.Create)) {
                    using (StreamWriter outFile = new StreamWriter(outStream)) {
                        outFile.WriteLine(textCmds.Text);
                        outFile.Close();
                    }
                }
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Error");
            }
        }
        #endregion

    }

}
