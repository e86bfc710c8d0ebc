namespace Lidar3DScanner
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.checkMultiEcho = new System.Windows.Forms.CheckBox();
            this.checkSaveData = new System.Windows.Forms.CheckBox();
            this.btnSaveCmds = new System.Windows.Forms.Button();
            this.btnHalt = new System.Windows.Forms.Button();
            this.textCmds = new System.Windows.Forms.TextBox();
            this.btnScan = new System.Windows.Forms.Button();
            this.btnLoadCmds = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.checkIntensity = new System.Windows.Forms.CheckBox();
            this.textSrcID = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.btnPositioning = new System.Windows.Forms.Button();
            this.timerMain = new System.Windows.Forms.Timer(this.components);
            this.checkPanelSpeedPlot = new System.Windows.Forms.CheckBox();
            this.RSDisplay = new RotaryStage.RotaryStageStatusDisplay();
            this.textStatus = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.ScannerControl = new Lidar3DScanner.Lidar3DControl();
            this.groupBox3.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.label4);
            this.groupBox3.Controls.Add(this.checkMultiEcho);
            this.groupBox3.Controls.Add(this.checkSaveData);
            this.groupBox3.Controls.Add(this.btnSaveCmds);
            this.groupBox3.Controls.Add(this.btnHalt);
            this.groupBox3.Controls.Add(this.textCmds);
            this.groupBox3.Controls.Add(this.btnScan);
            this.groupBox3.Controls.Add(this.btnLoadCmds);
            this.groupBox3.Controls.Add(this.label1);
            this.groupBox3.Controls.Add(this.checkIntensity);
            this.groupBox3.Location = new System.Drawing.Point(218, 39);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(136, 268);
            this.groupBox3.TabIndex = 5;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "扫描指令";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label4.Location = new System.Drawing.Point(8, 36);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(107, 12);
            this.label4.TabIndex = 16;
            this.label4.Text = "角度(±deg), 转速";
            // 
            // checkMultiEcho
            // 
            this.checkMultiEcho.AutoSize = true;
            this.checkMultiEcho.Enabled = false;
            this.checkMultiEcho.Location = new System.Drawing.Point(72, 59);
            this.checkMultiEcho.Name = "checkMultiEcho";
            this.checkMultiEcho.Size = new System.Drawing.Size(60, 16);
            this.checkMultiEcho.TabIndex = 10;
            this.checkMultiEcho.Text = "多回波";
            this.checkMultiEcho.UseVisualStyleBackColor = true;
            // 
            // checkSaveData
            // 
            this.checkSaveData.AutoSize = true;
            this.checkSaveData.Location = new System.Drawing.Point(10, 246);
            this.checkSaveData.Name = "checkSaveData";
            this.checkSaveData.Size = new System.Drawing.Size(72, 16);
            this.checkSaveData.TabIndex = 3;
            this.checkSaveData.Text = "保存数据";
            this.checkSaveData.UseVisualStyleBackColor = true;
            // 
            // btnSaveCmds
            // 
            this.btnSaveCmds.Location = new System.Drawing.Point(72, 167);
            this.btnSaveCmds.Name = "btnSaveCmds";
            this.btnSaveCmds.Size = new System.Drawing.Size(56, 22);
            this.btnSaveCmds.TabIndex = 5;
            this.btnSaveCmds.Text = "存指令";
            this.btnSaveCmds.UseVisualStyleBackColor = true;
            this.btnSaveCmds.Click += new System.EventHandler(this.btnSaveCmds_Click);
            // 
            // btnHalt
            // 
            this.btnHalt.BackColor = System.Drawing.Color.Red;
            this.btnHalt.Location = new System.Drawing.Point(73, 200);
            this.btnHalt.Name = "btnHalt";
            this.btnHalt.Size = new System.Drawing.Size(55, 40);
            this.btnHalt.TabIndex = 0;
            this.btnHalt.Text = "急停";
            this.btnHalt.UseVisualStyleBackColor = false;
            this.btnHalt.Click += new System.EventHandler(this.btnHalt_Click);
            // 
            // textCmds
            // 
            this.textCmds.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.textCmds.ImeMode = System.Windows.Forms.ImeMode.Off;
            this.textCmds.Location = new System.Drawing.Point(8, 81);
            this.textCmds.Multiline = true;
            this.textCmds.Name = "textCmds";
            this.textCmds.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textCmds.Size = new System.Drawing.Size(120, 80);
            this.textCmds.TabIndex = 6;
            this.textCmds.Text = "180,10";
            // 
            // btnScan
            // 
            this.btnScan.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(128)))), ((int)(((byte)(255)))));
            this.btnScan.Location = new System.Drawing.Point(6, 200);
            this.btnScan.Name = "btnScan";
            this.btnScan.Size = new System.Drawing.Size(55, 40);
            this.btnScan.TabIndex = 1;
            this.btnScan.Text = "扫描";
            this.btnScan.UseVisualStyleBackColor = false;
            this.btnScan.Click += new System.EventHandler(this.btnScan_Click);
            // 
            // btnLoadCmds
            // 
            this.btnLoadCmds.Location = new System.Drawing.Point(8, 167);
            this.btnLoadCmds.Name = "btnLoadCmds";
            this.btnLoadCmds.Size = new System.Drawing.Size(56, 22);
            this.btnLoadCmds.TabIndex = 4;
            this.btnLoadCmds.Text = "读指令";
            this.btnLoadCmds.UseVisualStyleBackColor = true;
            this.btnLoadCmds.Click += new System.EventHandler(this.btnLoadCmds_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label1.Location = new System.Drawing.Point(8, 17);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(70, 12);
            this.label1.TabIndex = 8;
            this.label1.Text = "指令格式：";
            // 
            // checkIntensity
            // 
            this.checkIntensity.AutoSize = true;
            this.checkIntensity.Checked = true;
            this.checkIntensity.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkIntensity.Location = new System.Drawing.Point(10, 59);
            this.checkIntensity.Name = "checkIntensity";
            this.checkIntensity.Size = new System.Drawing.Size(60, 16);
            this.checkIntensity.TabIndex = 9;
            this.checkIntensity.Text = "含光强";
            this.checkIntensity.UseVisualStyleBackColor = true;
            // 
            // textSrcID
            // 
            this.textSrcID.Location = new System.Drawing.Point(84, 9);
            this.textSrcID.Name = "textSrcID";
            this.textSrcID.Size = new System.Drawing.Size(42, 21);
            this.textSrcID.TabIndex = 11;
            this.textSrcID.Text = "1";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label2.Location = new System.Drawing.Point(8, 12);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(71, 12);
            this.label2.TabIndex = 12;
            this.label2.Text = "数据源ID：";
            // 
            // btnPositioning
            // 
            this.btnPositioning.Location = new System.Drawing.Point(270, 3);
            this.btnPositioning.Name = "btnPositioning";
            this.btnPositioning.Size = new System.Drawing.Size(80, 30);
            this.btnPositioning.TabIndex = 9;
            this.btnPositioning.Text = "窗口归位";
            this.btnPositioning.UseVisualStyleBackColor = true;
            this.btnPositioning.Click += new System.EventHandler(this.btnPositioning_Click);
            // 
            // timerMain
            // 
            this.timerMain.Tick += new System.EventHandler(this.timerMain_Tick);
            // 
            // checkPanelSpeedPlot
            // 
            this.checkPanelSpeedPlot.AutoSize = true;
            this.checkPanelSpeedPlot.Location = new System.Drawing.Point(128, 215);
            this.checkPanelSpeedPlot.Name = "checkPanelSpeedPlot";
            this.checkPanelSpeedPlot.Size = new System.Drawing.Size(72, 16);
            this.checkPanelSpeedPlot.TabIndex = 10;
            this.checkPanelSpeedPlot.Text = "速度曲线";
            this.checkPanelSpeedPlot.UseVisualStyleBackColor = true;
            // 
            // RSDisplay
            // 
            this.RSDisplay.BackColor = System.Drawing.SystemColors.Control;
            this.RSDisplay.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.RSDisplay.Location = new System.Drawing.Point(4, 15);
            this.RSDisplay.Name = "RSDisplay";
            this.RSDisplay.Size = new System.Drawing.Size(200, 200);
            this.RSDisplay.TabIndex = 8;
            // 
            // textStatus
            // 
            this.textStatus.Location = new System.Drawing.Point(6, 231);
            this.textStatus.Multiline = true;
            this.textStatus.Name = "textStatus";
            this.textStatus.ReadOnly = true;
            this.textStatus.Size = new System.Drawing.Size(196, 31);
            this.textStatus.TabIndex = 12;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label5.Location = new System.Drawing.Point(6, 216);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(53, 12);
            this.label5.TabIndex = 17;
            this.label5.Text = "工作状态";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.RSDisplay);
            this.groupBox1.Controls.Add(this.textStatus);
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.checkPanelSpeedPlot);
            this.groupBox1.Location = new System.Drawing.Point(4, 39);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(208, 268);
            this.groupBox1.TabIndex = 18;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "扫描监控";
            // 
            // ScannerControl
            // 
            this.ScannerControl.Location = new System.Drawing.Point(4, 313);
            this.ScannerControl.Name = "ScannerControl";
            this.ScannerControl.Size = new System.Drawing.Size(350, 199);
            this.ScannerControl.TabIndex = 19;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(356, 514);
            this.Controls.Add(this.ScannerControl);
            this.Controls.Add(this.textSrcID);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.btnPositioning);
            this.Name = "Form1";
            this.Text = "3D LiDAR Dense Scanner";
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }



        #endregion

        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button btnHalt;
        private System.Windows.Forms.CheckBox checkSaveData;
        private System.Windows.Forms.Button btnScan;
        private System.Windows.Forms.TextBox textCmds;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnSaveCmds;
        private System.Windows.Forms.Button btnLoadCmds;
        private RotaryStage.RotaryStageStatusDisplay RSDisplay;
        private System.Windows.Forms.Button btnPositioning;
        private System.Windows.Forms.Timer timerMain;
        private System.Windows.Forms.CheckBox checkPanelSpeedPlot;
        private System.Windows.Forms.CheckBox checkMultiEcho;
        private System.Windows.Forms.CheckBox checkIntensity;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textSrcID;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox textStatus;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.GroupBox groupBox1;
        private Lidar3DControl ScannerControl;
    }
}
