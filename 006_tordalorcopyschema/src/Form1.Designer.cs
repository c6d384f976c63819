namespace tordalor_copy_schema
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.sourceAddress = new System.Windows.Forms.TextBox();
            this.buttonRun = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.destAddress = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.sa_password = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.buttonClean = new System.Windows.Forms.Button();
            this.clientName = new System.Windows.Forms.TextBox();
            this.checkBoxInsert = new System.Windows.Forms.CheckBox();
            this.label_server_name = new System.Windows.Forms.Label();
            this.instanceName = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.statuslistBox = new System.Windows.Forms.ListBox();
            this.textBox_sourceInstance = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // sourceAddress
            // 
            this.sourceAddress.Location = new System.Drawing.Point(107, 26);
            this.sourceAddress.Name = "sourceAddress";
            this.sourceAddress.Size = new System.Drawing.Size(126, 20);
            this.sourceAddress.TabIndex = 1;
            this.sourceAddress.Text = "0.0.0.0";
            // 
            // buttonRun
            // 
            this.buttonRun.Location = new System.Drawing.Point(173, 448);
            this.buttonRun.Name = "buttonRun";
            this.buttonRun.Size = new System.Drawing.Size(75, 23);
            this.buttonRun.TabIndex = 10;
            this.buttonRun.Text = "Run";
            this.buttonRun.UseVisualStyleBackColor = true;
            this.buttonRun.Click += new System.EventHandler(this.buttonRun_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(26, 29);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(17, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "IP";
            // 
            // destAddress
            // 
            this.destAddress.Location = new System.Drawing.Point(109, 30);
            this.destAddress.Name = "destAddress";
            this.destAddress.Size = new System.Drawing.Size(110, 20);
            this.destAddress.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(32, 34);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(57, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "IP address";
            // 
            // sa_password
            // 
            this.sa_password.Location = new System.Drawing.Point(109, 89);
            this.sa_password.Name = "sa_password";
            this.sa_password.Size = new System.Drawing.Size(83, 20);
            this.sa_password.TabIndex = 4;
            this.sa_password.Text = "<sa_password>";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(32, 92);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(70, 13);
            this.label3.TabIndex = 6;
            this.label3.Text = "SA Password";
            // 
            // buttonClean
            // 
            this.buttonClean.Location = new System.Drawing.Point(241, 72);
            this.buttonClean.Name = "buttonClean";
            this.buttonClean.Size = new System.Drawing.Size(75, 24);
            this.buttonClean.TabIndex = 7;
            this.buttonClean.Text = "Clean DB";
            this.buttonClean.UseVisualStyleBackColor = true;
            this.buttonClean.Click += new System.EventHandler(this.buttonClean_Click);
            // 
            // clientName
            // 
            this.clientName.Location = new System.Drawing.Point(109, 158);
            this.clientName.Name = "clientName";
            this.clientName.Size = new System.Drawing.Size(83, 20);
            this.clientName.TabIndex = 5;
            // 
            // checkBoxInsert
            // 
            this.checkBoxInsert.AutoSize = true;
            this.checkBoxInsert.Checked = true;
            this.checkBoxInsert.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxInsert.Location = new System.Drawing.Point(35, 135);
            this.checkBoxInsert.Name = "checkBoxInsert";
            this.checkBoxInsert.Size = new System.Drawing.Size(152, 17);
            this.checkBoxInsert.TabIndex = 9;
            this.checkBoxInsert.Text = "Insert server to source DB ";
            this.checkBoxInsert.UseVisualStyleBackColor = true;
            this.checkBoxInsert.CheckedChanged += new System.EventHandler(this.checkBoxInsert_CheckedChanged);
            // 
            // label_server_name
            // 
            this.label_server_name.AutoSize = true;
            this.label_server_name.Location = new System.Drawing.Point(32, 161);
            this.label_server_name.Name = "label_server_name";
            this.label_server_name.Size = new System.Drawing.Size(69, 13);
            this.label_server_name.TabIndex = 10;
            this.label_server_name.Text = "Server Name";
            // 
            // instanceName
            // 
            this.instanceName.Location = new System.Drawing.Point(109, 61);
            this.instanceName.Name = "instanceName";
            this.instanceName.Size = new System.Drawing.Size(83, 20);
            this.instanceName.TabIndex = 4;
            this.instanceName.Text = "tordalor_db";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(32, 64);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(77, 13);
            this.label4.TabIndex = 12;
            this.label4.Text = "Instance name";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.textBox_sourceInstance);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.sourceAddress);
            this.groupBox1.Location = new System.Drawing.Point(50, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(336, 92);
            this.groupBox1.TabIndex = 13;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Source";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.buttonClean);
            this.groupBox2.Controls.Add(this.instanceName);
            this.groupBox2.Controls.Add(this.label_server_name);
            this.groupBox2.Controls.Add(this.checkBoxInsert);
            this.groupBox2.Controls.Add(this.clientName);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.sa_password);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.destAddress);
            this.groupBox2.Location = new System.Drawing.Point(45, 119);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(341, 194);
            this.groupBox2.TabIndex = 14;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Destiniation";
            // 
            // statuslistBox
            // 
            this.statuslistBox.FormattingEnabled = true;
            this.statuslistBox.HorizontalScrollbar = true;
            this.statuslistBox.Location = new System.Drawing.Point(45, 326);
            this.statuslistBox.Name = "statuslistBox";
            this.statuslistBox.Size = new System.Drawing.Size(335, 108);
            this.statuslistBox.TabIndex = 15;
            // 
            // textBox_sourceInstance
            // 
            this.textBox_sourceInstance.Location = new System.Drawing.Point(107, 52);
            this.textBox_sourceInstance.Name = "textBox_sourceInstance";
            this.textBox_sourceInstance.Size = new System.Drawing.Size(126, 20);
            this.textBox_sourceInstance.TabIndex = 2;
            this.textBox_sourceInstance.Text = "tordalor_db";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(26, 55);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(77, 13);
            this.label5.TabIndex = 13;
            this.label5.Text = "Instance name";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(416, 483);
            this.Controls.Add(this.statuslistBox);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.buttonRun);
            this.Controls.Add(this.groupBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Miror TORDALOR DB ";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.TextBox sourceAddress;
        private System.Windows.Forms.Button buttonRun;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox destAddress;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox sa_password;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button buttonClean;
        private System.Windows.Forms.TextBox clientName;
        private System.Windows.Forms.CheckBox checkBoxInsert;
        private System.Windows.Forms.Label label_server_name;
        private System.Windows.Forms.TextBox instanceName;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.ListBox statuslistBox;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox textBox_sourceInstance;
    }
}
