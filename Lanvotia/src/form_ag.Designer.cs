namespace Lanvotia
{
    partial class form_ag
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
            this.grid_ag = new System.Windows.Forms.DataGridView();
            this.btn_puretone = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.grid_ag)).BeginInit();
            this.SuspendLayout();
            // 
            // grid_ag
            // 
            this.grid_ag.AllowUserToAddRows = false;
            this.grid_ag.AllowUserToDeleteRows = false;
            this.grid_ag.ReadOnly = true;
            this.grid_ag.RowHeadersWidth = 70;
            this.grid_ag.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.grid_ag.Location = new System.Drawing.Point(12, 12);
            this.grid_ag.Name = "grid_ag";
            this.grid_ag.Size = new System.Drawing.Size(876, 130);
            this.grid_ag.TabIndex = 0;
            // 
            // btn_puretone
            // 
            this.btn_puretone.Location = new System.Drawing.Point(12, 160);
            this.btn_puretone.Name = "btn_puretone";
            this.btn_puretone.Size = new System.Drawing.Size(160, 46);
            this.btn_puretone.TabIndex = 1;
            this.btn_puretone.Text = "纯音听力测试";
            this.btn_puretone.UseVisualStyleBackColor = true;
            this.btn_puretone.Click += new System.EventHandler(this.btn_puretone_Click);
            // 
            // form_ag
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(900, 220);
            this.Controls.Add(this.btn_puretone);
            this.Controls.Add(this.grid_ag);
            this.Name = "form_ag";
            this.Text = "听力图";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.form_ag_FormClosed);
            this.Load += new System.EventHandler(this.form_ag_Load);
            ((System.ComponentModel.ISupportInitialize)(this.grid_ag)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.DataGridView grid_ag;
        private System.Windows.Forms.Button btn_puretone;
    }
}
