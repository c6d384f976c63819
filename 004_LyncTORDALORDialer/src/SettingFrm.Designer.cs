namespace LyncTORDALORDialer
{
    partial class SettingFrm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.secondaryTbx = new System.Windows.Forms.TextBox();
            this.autoAnswer = new System.Windows.Forms.CheckBox();
            this.dnsBtn = new System.Windows.Forms.Button();
            this.okBtn = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Text = "TORDALOR server";
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(130, 12);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(200, 20);
            this.textBox1.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 41);
            this.label2.Name = "label2";
            this.label2.Text = "Secondary server";
            // 
            // secondaryTbx
            // 
            this.secondaryTbx.Location = new System.Drawing.Point(130, 38);
            this.secondaryTbx.Name = "secondaryTbx";
            this.secondaryTbx.Size = new System.Drawing.Size(200, 20);
            this.secondaryTbx.TabIndex = 1;
            // 
            // autoAnswer
            // 
            this.autoAnswer.AutoSize = true;
            this.autoAnswer.Location = new System.Drawing.Point(130, 64);
            this.autoAnswer.Name = "autoAnswer";
            this.autoAnswer.TabIndex = 2;
            this.autoAnswer.Text = "Auto answer";
            this.autoAnswer.UseVisualStyleBackColor = true;
            // 
            // dnsBtn
            // 
            this.dnsBtn.Location = new System.Drawing.Point(12, 94);
            this.dnsBtn.Name = "dnsBtn";
            this.dnsBtn.Size = new System.Drawing.Size(100, 23);
            this.dnsBtn.TabIndex = 3;
            this.dnsBtn.Text = "Find by DNS";
            this.dnsBtn.UseVisualStyleBackColor = true;
            this.dnsBtn.Click += new System.EventHandler(this.dnsBtn_Click);
            // 
            // okBtn
            // 
            this.okBtn.Location = new System.Drawing.Point(174, 94);
            this.okBtn.Name = "okBtn";
            this.okBtn.Size = new System.Drawing.Size(75, 23);
            this.okBtn.TabIndex = 4;
            this.okBtn.Text = "OK";
            this.okBtn.UseVisualStyleBackColor = true;
            this.okBtn.Click += new System.EventHandler(this.okBtn_Click);
            // 
            // cancelBtn
            // 
            this.cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelBtn.Location = new System.Drawing.Point(255, 94);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.Size = new System.Drawing.Size(75, 23);
            this.cancelBtn.TabIndex = 5;
            this.cancelBtn.Text = "Cancel";
            this.cancelBtn.UseVisualStyleBackColor = true;
            this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
            // 
            // SettingFrm
            // 
            this.AcceptButton = this.okBtn;
            this.CancelButton = this.cancelBtn;
            this.ClientSize = new System.Drawing.Size(344, 129);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.secondaryTbx);
            this.Controls.Add(this.autoAnswer);
            this.Controls.Add(this.dnsBtn);
            this.Controls.Add(this.okBtn);
            this.Controls.Add(this.cancelBtn);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "TORDALOR Settings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label label1;
        public System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Label label2;
        public System.Windows.Forms.TextBox secondaryTbx;
        public System.Windows.Forms.CheckBox autoAnswer;
        private System.Windows.Forms.Button dnsBtn;
        private System.Windows.Forms.Button okBtn;
        private System.Windows.Forms.Button cancelBtn;
    }
}
