namespace Lanvotia
{
    partial class MainWindow
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        private void InitializeComponent()
        {
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend1 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.menu_device = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_detect_left = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_detect_right = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_read = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_write = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_burnall = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_restore = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_ag = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_audiogram = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_burnscratch = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_graph = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_graph_output = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_graph_gain = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_graph_noise = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_autofit = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_help = new System.Windows.Forms.ToolStripMenuItem();
            this.menu_register = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.status_panel0 = new System.Windows.Forms.ToolStripStatusLabel();
            this.status_panel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.status_panel2 = new System.Windows.Forms.ToolStripStatusLabel();
            this.label_left = new System.Windows.Forms.Label();
            this.label_right = new System.Windows.Forms.Label();
            this.label_memory = new System.Windows.Forms.Label();
            this.cb_memory = new System.Windows.Forms.ComboBox();
            this.label_limgain = new System.Windows.Forms.Label();
            this.slider_limgain = new DevComponents.DotNetBar.Controls.Slider();
            this.label_eqenable = new System.Windows.Forms.Label();
            this.cb_eqenable = new System.Windows.Forms.ComboBox();
            this.label_wdrc = new System.Windows.Forms.Label();
            this.switch_wdrc = new DevComponents.DotNetBar.Controls.SwitchButton();
            this.flow_eq = new System.Windows.Forms.FlowLayoutPanel();
            this.chart1 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu_device,
            this.menu_ag,
            this.menu_graph,
            this.menu_help});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(1200, 24);
            this.menuStrip1.TabIndex = 0;
            this.menu_device.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu_detect_left,
            this.menu_detect_right,
            new System.Windows.Forms.ToolStripSeparator(),
            this.menu_read,
            this.menu_write,
            this.menu_burnall,
            this.menu_restore});
            this.menu_device.Name = "menu_device";
            this.menu_device.Text = "设备(&D)";
            this.menu_detect_left.Name = "menu_detect_left";
            this.menu_detect_left.Text = "检测左耳";
            this.menu_detect_left.Click += new System.EventHandler(this.menu_detect_left_Click);
            this.menu_detect_right.Name = "menu_detect_right";
            this.menu_detect_right.Text = "检测右耳";
            this.menu_detect_right.Click += new System.EventHandler(this.menu_detect_right_Click);
            this.menu_read.Name = "menu_read";
            this.menu_read.Text = "读取当前记忆";
            this.menu_read.Click += new System.EventHandler(this.menu_read_Click);
            this.menu_write.Name = "menu_write";
            this.menu_write.Text = "写入当前记忆";
            this.menu_write.Click += new System.EventHandler(this.menu_write_Click);
            this.menu_burnall.Name = "menu_burnall";
            this.menu_burnall.Text = "烧录全部记忆";
            this.menu_burnall.Click += new System.EventHandler(this.menu_burnall_Click);
            this.menu_restore.Name = "menu_restore";
            this.menu_restore.Text = "从缓存恢复当前记忆";
            this.menu_restore.Click += new System.EventHandler(this.menu_restore_Click);
            this.menu_ag.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu_audiogram,
            this.menu_burnscratch});
            this.menu_ag.Name = "menu_ag";
            this.menu_ag.Text = "听力图(&A)";
            this.menu_audiogram.Name = "menu_audiogram";
            this.menu_audiogram.Text = "打开听力图";
            this.menu_audiogram.Click += new System.EventHandler(this.menu_audiogram_Click);
            this.menu_burnscratch.Name = "menu_burnscratch";
            this.menu_burnscratch.Text = "写入听力图到设备";
            this.menu_burnscratch.Click += new System.EventHandler(this.menu_burnscratch_Click);
            this.menu_graph.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu_graph_output,
            this.menu_graph_gain,
            this.menu_graph_noise,
            new System.Windows.Forms.ToolStripSeparator(),
            this.menu_autofit});
            this.menu_graph.Name = "menu_graph";
            this.menu_graph.Text = "曲线(&C)";
            this.menu_graph_output.Name = "menu_graph_output";
            this.menu_graph_output.Text = "输出曲线";
            this.menu_graph_output.Click += new System.EventHandler(this.menu_graph_output_Click);
            this.menu_graph_gain.Name = "menu_graph_gain";
            this.menu_graph_gain.Text = "增益曲线";
            this.menu_graph_gain.Click += new System.EventHandler(this.menu_graph_gain_Click);
            this.menu_graph_noise.Name = "menu_graph_noise";
            this.menu_graph_noise.Text = "噪声曲线";
            this.menu_graph_noise.Click += new System.EventHandler(this.menu_graph_noise_Click);
            this.menu_autofit.Name = "menu_autofit";
            this.menu_autofit.Text = "自动适配";
            this.menu_autofit.Click += new System.EventHandler(this.menu_autofit_Click);
            this.menu_help.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu_register});
            this.menu_help.Name = "menu_help";
            this.menu_help.Text = "帮助(&H)";
            this.menu_register.Name = "menu_register";
            this.menu_register.Text = "软件注册";
            this.menu_register.Click += new System.EventHandler(this.menu_register_Click);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.status_panel0,
            this.status_panel1,
            this.status_panel2});
            this.statusStrip1.Location = new System.Drawing.Point(0, 778);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(1200, 22);
            this.statusStrip1.TabIndex = 1;
            this.status_panel0.Name = "status_panel0";
            this.status_panel0.Size = new System.Drawing.Size(200, 17);
            this.status_panel1.Name = "status_panel1";
            this.status_panel1.Size = new System.Drawing.Size(200, 17);
            this.status_panel2.Name = "status_panel2";
            this.status_panel2.Size = new System.Drawing.Size(600, 17);
            this.status_panel2.Spring = true;
            // 
            // label_left
            // 
            this.label_left.AutoSize = true;
            this.label_left.Location = new System.Drawing.Point(12, 34);
            this.label_left.Name = "label_left";
            this.label_left.Text = "左耳: ";
            // 
            // label_right
            // 
            this.label_right.AutoSize = true;
            this.label_right.Location = new System.Drawing.Point(600, 34);
            this.label_right.Name = "label_right";
            this.label_right.Text = "右耳: ";
            // 
            // label_memory
            // 
            this.label_memory.AutoSize = true;
            this.label_memory.Location = new System.Drawing.Point(12, 74);
            this.label_memory.Name = "label_memory";
            this.label_memory.Text = "记忆";
            // 
            // cb_memory
            // 
            this.cb_memory.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cb_memory.Items.AddRange(new object[] {
            "记忆 1",
            "记忆 2",
            "记忆 3",
            "记忆 4",
            "记忆 5",
            "记忆 6"});
            this.cb_memory.Location = new System.Drawing.Point(130, 70);
            this.cb_memory.Name = "cb_memory";
            this.cb_memory.Size = new System.Drawing.Size(160, 26);
            this.cb_memory.SelectedIndexChanged += new System.EventHandler(this.cb_memory_SelectedIndexChanged);
            // 
            // label_limgain
            // 
            this.label_limgain.AutoSize = true;
            this.label_limgain.Location = new System.Drawing.Point(12, 124);
            this.label_limgain.Name = "label_limgain";
            this.label_limgain.Text = "限幅目标增益";
            // 
            // slider_limgain
            // 
            this.slider_limgain.Location = new System.Drawing.Point(130, 112);
            this.slider_limgain.Name = "slider_limgain";
            this.slider_limgain.Size = new System.Drawing.Size(200, 51);
            this.slider_limgain.Text = "";
            this.slider_limgain.ValueChanged += new System.EventHandler(this.slider_limgain_ValueChanged);
            // 
            // label_eqenable
            // 
            this.label_eqenable.AutoSize = true;
            this.label_eqenable.Location = new System.Drawing.Point(12, 184);
            this.label_eqenable.Name = "label_eqenable";
            this.label_eqenable.Text = "均衡器";
            // 
            // cb_eqenable
            // 
            this.cb_eqenable.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cb_eqenable.Location = new System.Drawing.Point(130, 180);
            this.cb_eqenable.Name = "cb_eqenable";
            this.cb_eqenable.Size = new System.Drawing.Size(160, 26);
            this.cb_eqenable.SelectedIndexChanged += new System.EventHandler(this.cb_eqenable_SelectedIndexChanged);
            // 
            // label_wdrc
            // 
            this.label_wdrc.AutoSize = true;
            this.label_wdrc.Location = new System.Drawing.Point(12, 234);
            this.label_wdrc.Name = "label_wdrc";
            this.label_wdrc.Text = "宽动态压缩";
            // 
            // switch_wdrc
            // 
            this.switch_wdrc.Location = new System.Drawing.Point(130, 228);
            this.switch_wdrc.Name = "switch_wdrc";
            this.switch_wdrc.Size = new System.Drawing.Size(100, 30);
            this.switch_wdrc.ValueChanged += new System.EventHandler(this.switch_wdrc_ValueChanged);
            // 
            // flow_eq
            // 
            this.flow_eq.AutoScroll = true;
            this.flow_eq.Location = new System.Drawing.Point(12, 590);
            this.flow_eq.Name = "flow_eq";
            this.flow_eq.Size = new System.Drawing.Size(1176, 180);
            // 
            // chart1
            // 
            chartArea1.Name = "ChartArea1";
            this.chart1.ChartAreas.Add(chartArea1);
            legend1.Enabled = false;
            legend1.Name = "Legend1";
            this.chart1.Legends.Add(legend1);
            this.chart1.Location = new System.Drawing.Point(340, 64);
            this.chart1.Name = "chart1";
            for (int i = 0; i < 8; i++)
            {
                this.chart1.Series.Add(new System.Windows.Forms.DataVisualization.Charting.Series { Name = "Series" + (i + 1), ChartArea = "ChartArea1", Legend = "Legend1" });
            }
            this.chart1.Size = new System.Drawing.Size(848, 516);
            this.chart1.TabIndex = 2;
            // 
            // MainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1200, 800);
            this.Controls.Add(this.chart1);
            this.Controls.Add(this.flow_eq);
            this.Controls.Add(this.switch_wdrc);
            this.Controls.Add(this.label_wdrc);
            this.Controls.Add(this.cb_eqenable);
            this.Controls.Add(this.label_eqenable);
            this.Controls.Add(this.slider_limgain);
            this.Controls.Add(this.label_limgain);
            this.Controls.Add(this.cb_memory);
            this.Controls.Add(this.label_memory);
            this.Controls.Add(this.label_right);
            this.Controls.Add(this.label_left);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MainWindow";
            this.Text = "助听器验配";
            this.Load += new System.EventHandler(this.MainWindow_Load);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem menu_device;
        private System.Windows.Forms.ToolStripMenuItem menu_detect_left;
        private System.Windows.Forms.ToolStripMenuItem menu_detect_right;
        private System.Windows.Forms.ToolStripMenuItem menu_read;
        private System.Windows.Forms.ToolStripMenuItem menu_write;
        private System.Windows.Forms.ToolStripMenuItem menu_burnall;
        private System.Windows.Forms.ToolStripMenuItem menu_restore;
        private System.Windows.Forms.ToolStripMenuItem menu_ag;
        private System.Windows.Forms.ToolStripMenuItem menu_audiogram;
        private System.Windows.Forms.ToolStripMenuItem menu_burnscratch;
        private System.Windows.Forms.ToolStripMenuItem menu_graph;
        private System.Windows.Forms.ToolStripMenuItem menu_graph_output;
        private System.Windows.Forms.ToolStripMenuItem menu_graph_gain;
        private System.Windows.Forms.ToolStripMenuItem menu_graph_noise;
        private System.Windows.Forms.ToolStripMenuItem menu_autofit;
        private System.Windows.Forms.ToolStripMenuItem menu_help;
        private System.Windows.Forms.ToolStripMenuItem menu_register;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel status_panel0;
        private System.Windows.Forms.ToolStripStatusLabel status_panel1;
        private System.Windows.Forms.ToolStripStatusLabel status_panel2;
        private System.Windows.Forms.Label label_left;
        private System.Windows.Forms.Label label_right;
        private System.Windows.Forms.Label label_memory;
        private System.Windows.Forms.ComboBox cb_memory;
        private System.Windows.Forms.Label label_limgain;
        private DevComponents.DotNetBar.Controls.Slider slider_limgain;
        private System.Windows.Forms.Label label_eqenable;
        private System.Windows.Forms.ComboBox cb_eqenable;
        private System.Windows.Forms.Label label_wdrc;
        private DevComponents.DotNetBar.Controls.SwitchButton switch_wdrc;
        private System.Windows.Forms.FlowLayoutPanel flow_eq;
        private System.Windows.Forms.DataVisualization.Charting.Chart chart1;
    }
}
