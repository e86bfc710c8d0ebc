namespace Lidar3DScanner
{
    partial class Lidar3DControl
    {
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// 清理所有正在使用的资源。停止扫描并断开设备。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                AbortScan();
                CloseOutput();
                lidar.CloseConnection();
                pmc.CloseConnection();
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.groupLidar = new System.Windows.Forms.GroupBox();
            this.label1 = new System.Windows.Forms.Label();
            this.textLidarAddr = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textLidarPort = new System.Windows.Forms.TextBox();
            this.btnLidarConnect = new System.Windows.Forms.Button();
            this.groupStage = new System.Windows.Forms.GroupBox();
            this.label3 = new System.Windows.Forms.Label();
            this.textStageAddr = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textStagePort = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.textPmcAddr = new System.Windows.Forms.TextBox();
            this.btnStageConnect = new System.Windows.Forms.Button();
            this.commMon = new System.Windows.Forms.Panel();
            this.groupLidar.SuspendLayout();
            this.groupStage.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupLidar
            // 
            this.groupLidar.Controls.Add(this.label1);
            this.groupLidar.Controls.Add(this.textLidarAddr);
            this.groupLidar.Controls.Add(this.label2);
            this.groupLidar.Controls.Add(this.textLidarPort);
            this.groupLidar.Controls.Add(this.btnLidarConnect);
            this.groupLidar.Location = new System.Drawing.Point(0, 0);
            this.groupLidar.Name = "groupLidar";
            this.groupLidar.Size = new System.Drawing.Size(172, 128);
            this.groupLidar.TabIndex = 0;
            this.groupLidar.TabStop = false;
            this.groupLidar.Text = "激光雷达";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 21);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(29, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "地址";
            // 
            // textLidarAddr
            // 
            this.textLidarAddr.Location = new System.Drawing.Point(76, 17);
            this.textLidarAddr.Name = "textLidarAddr";
            this.textLidarAddr.Size = new System.Drawing.Size(90, 21);
            this.textLidarAddr.TabIndex = 1;
            this.textLidarAddr.Text = "192.168.0.10";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 48);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(65, 12);
            this.label2.TabIndex = 2;
            this.label2.Text = "端口/波特率";
            // 
            // textLidarPort
            // 
            this.textLidarPort.Location = new System.Drawing.Point(76, 44);
            this.textLidarPort.Name = "textLidarPort";
            this.textLidarPort.Size = new System.Drawing.Size(90, 21);
            this.textLidarPort.TabIndex = 3;
            this.textLidarPort.Text = "10940";
            // 
            // btnLidarConnect
            // 
            this.btnLidarConnect.Location = new System.Drawing.Point(6, 98);
            this.btnLidarConnect.Name = "btnLidarConnect";
            this.btnLidarConnect.Size = new System.Drawing.Size(160, 24);
            this.btnLidarConnect.TabIndex = 4;
            this.btnLidarConnect.Text = "连接";
            this.btnLidarConnect.UseVisualStyleBackColor = true;
            this.btnLidarConnect.Click += new System.EventHandler(this.btnLidarConnect_Click);
            // 
            // groupStage
            // 
            this.groupStage.Controls.Add(this.label3);
            this.groupStage.Controls.Add(this.textStageAddr);
            this.groupStage.Controls.Add(this.label4);
            this.groupStage.Controls.Add(this.textStagePort);
            this.groupStage.Controls.Add(this.label5);
            this.groupStage.Controls.Add(this.textPmcAddr);
            this.groupStage.Controls.Add(this.btnStageConnect);
            this.groupStage.Location = new System.Drawing.Point(178, 0);
            this.groupStage.Name = "groupStage";
            this.groupStage.Size = new System.Drawing.Size(172, 128);
            this.groupStage.TabIndex = 1;
            this.groupStage.TabStop = false;
            this.groupStage.Text = "转台";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(6, 21);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(29, 12);
            this.label3.TabIndex = 0;
            this.label3.Text = "地址";
            // 
            // textStageAddr
            // 
            this.textStageAddr.Location = new System.Drawing.Point(76, 17);
            this.textStageAddr.Name = "textStageAddr";
            this.textStageAddr.Size = new System.Drawing.Size(90, 21);
            this.textStageAddr.TabIndex = 1;
            this.textStageAddr.Text = "COM1";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(6, 48);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(65, 12);
            this.label4.TabIndex = 2;
            this.label4.Text = "端口/波特率";
            // 
            // textStagePort
            // 
            this.textStagePort.Location = new System.Drawing.Point(76, 44);
            this.textStagePort.Name = "textStagePort";
            this.textStagePort.Size = new System.Drawing.Size(90, 21);
            this.textStagePort.TabIndex = 3;
            this.textStagePort.Text = "9600";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(6, 75);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(47, 12);
            this.label5.TabIndex = 4;
            this.label5.Text = "PMC地址";
            // 
            // textPmcAddr
            // 
            this.textPmcAddr.Location = new System.Drawing.Point(76, 71);
            this.textPmcAddr.Name = "textPmcAddr";
            this.textPmcAddr.Size = new System.Drawing.Size(90, 21);
            this.textPmcAddr.TabIndex = 5;
            this.textPmcAddr.Text = "1";
            // 
            // btnStageConnect
            // 
            this.btnStageConnect.Location = new System.Drawing.Point(6, 98);
            this.btnStageConnect.Name = "btnStageConnect";
            this.btnStageConnect.Size = new System.Drawing.Size(160, 24);
            this.btnStageConnect.TabIndex = 6;
            this.btnStageConnect.Text = "连接";
            this.btnStageConnect.UseVisualStyleBackColor = true;
            this.btnStageConnect.Click += new System.EventHandler(this.btnStageConnect_Click);
            // 
            // commMon
            // 
            this.commMon.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.commMon.Location = new System.Drawing.Point(0, 134);
            this.commMon.Name = "commMon";
            this.commMon.Size = new System.Drawing.Size(350, 65);
            this.commMon.TabIndex = 2;
            this.commMon.Paint += new System.Windows.Forms.PaintEventHandler(this.commMon_Paint);
            // 
            // Lidar3DControl
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.Controls.Add(this.groupLidar);
            this.Controls.Add(this.groupStage);
            this.Controls.Add(this.commMon);
            this.Name = "Lidar3DControl";
            this.Size = new System.Drawing.Size(350, 199);
            this.groupLidar.ResumeLayout(false);
            this.groupLidar.PerformLayout();
            this.groupStage.ResumeLayout(false);
            this.groupStage.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.GroupBox groupLidar;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox textLidarAddr;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textLidarPort;
        private System.Windows.Forms.Button btnLidarConnect;
        private System.Windows.Forms.GroupBox groupStage;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox textStageAddr;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox textStagePort;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox textPmcAddr;
        private System.Windows.Forms.Button btnStageConnect;
        public System.Windows.Forms.Panel commMon;
    }
}
