namespace Lanvotia
{
    partial class EqUserControl
    {
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.label_freq = new System.Windows.Forms.Button();
            this.txt_eqgain = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label_freq
            // 
            this.label_freq.Dock = System.Windows.Forms.DockStyle.Top;
            this.label_freq.Location = new System.Drawing.Point(0, 0);
            this.label_freq.Name = "label_freq";
            this.label_freq.Size = new System.Drawing.Size(150, 33);
            this.label_freq.TabIndex = 0;
            this.label_freq.Text = "频率";
            this.label_freq.UseVisualStyleBackColor = true;
            this.label_freq.Click += new System.EventHandler(this.label_freq_Click);
            // 
            // txt_eqgain
            // 
            this.txt_eqgain.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right));
            this.txt_eqgain.Location = new System.Drawing.Point(1, 34);
            this.txt_eqgain.Name = "txt_eqgain";
            this.txt_eqgain.ReadOnly = true;
            this.txt_eqgain.Size = new System.Drawing.Size(146, 28);
            this.txt_eqgain.TabIndex = 1;
            this.txt_eqgain.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.txt_eqgain.Click += new System.EventHandler(this.label_freq_Click);
            // 
            // EqUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.txt_eqgain);
            this.Controls.Add(this.label_freq);
            this.Name = "EqUserControl";
            this.Size = new System.Drawing.Size(150, 86);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button label_freq;
        private System.Windows.Forms.TextBox txt_eqgain;
    }
}
