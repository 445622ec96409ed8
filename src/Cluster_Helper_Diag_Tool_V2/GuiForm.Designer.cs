namespace Cluster_Helper_Diag_Tool_V2 {
    partial class GuiForm {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.comboBoxPort = new System.Windows.Forms.ComboBox();
            this.comboBoxBaud = new System.Windows.Forms.ComboBox();
            this.checkBoxRts = new System.Windows.Forms.CheckBox();
            this.checkBoxRs485 = new System.Windows.Forms.CheckBox();
            this.numericUpDownAddress = new System.Windows.Forms.NumericUpDown();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.buttonReadFlash = new System.Windows.Forms.Button();
            this.progressBarFlashProgram = new System.Windows.Forms.ProgressBar();
            this.textBoxLog = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownAddress)).BeginInit();
            this.SuspendLayout();
            // 
            // comboBoxPort
            // 
            this.comboBoxPort.Location = new System.Drawing.Point(12, 12);
            this.comboBoxPort.Name = "comboBoxPort";
            this.comboBoxPort.Size = new System.Drawing.Size(140, 21);
            // 
            // comboBoxBaud
            // 
            this.comboBoxBaud.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxBaud.Items.AddRange(new object[] {
            "9600",
            "19200",
            "38400",
            "57600",
            "115200"});
            this.comboBoxBaud.Location = new System.Drawing.Point(158, 12);
            this.comboBoxBaud.Name = "comboBoxBaud";
            this.comboBoxBaud.Size = new System.Drawing.Size(80, 21);
            this.comboBoxBaud.SelectedIndex = 4;
            // 
            // checkBoxRts
            // 
            this.checkBoxRts.Checked = true;
            this.checkBoxRts.Location = new System.Drawing.Point(244, 12);
            this.checkBoxRts.Name = "checkBoxRts";
            this.checkBoxRts.Size = new System.Drawing.Size(55, 21);
            this.checkBoxRts.Text = "RTS";
            // 
            // checkBoxRs485
            // 
            this.checkBoxRs485.Location = new System.Drawing.Point(305, 12);
            this.checkBoxRs485.Name = "checkBoxRs485";
            this.checkBoxRs485.Size = new System.Drawing.Size(65, 21);
            this.checkBoxRs485.Text = "RS485";
            // 
            // numericUpDownAddress
            // 
            this.numericUpDownAddress.Location = new System.Drawing.Point(376, 12);
            this.numericUpDownAddress.Maximum = new decimal(new int[] { 127, 0, 0, 0 });
            this.numericUpDownAddress.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericUpDownAddress.Name = "numericUpDownAddress";
            this.numericUpDownAddress.Size = new System.Drawing.Size(50, 20);
            this.numericUpDownAddress.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Location = new System.Drawing.Point(12, 40);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(100, 25);
            this.buttonUpdate.Text = "Update";
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // buttonReadFlash
            // 
            this.buttonReadFlash.Location = new System.Drawing.Point(118, 40);
            this.buttonReadFlash.Name = "buttonReadFlash";
            this.buttonReadFlash.Size = new System.Drawing.Size(100, 25);
            this.buttonReadFlash.Text = "Read flash";
            this.buttonReadFlash.Click += new System.EventHandler(this.buttonReadFlash_Click);
            // 
            // progressBarFlashProgram
            // 
            this.progressBarFlashProgram.Location = new System.Drawing.Point(224, 40);
            this.progressBarFlashProgram.Maximum = 1000;
            this.progressBarFlashProgram.Name = "progressBarFlashProgram";
            this.progressBarFlashProgram.Size = new System.Drawing.Size(202, 25);
            // 
            // textBoxLog
            // 
            this.textBoxLog.Location = new System.Drawing.Point(12, 72);
            this.textBoxLog.Multiline = true;
            this.textBoxLog.Name = "textBoxLog";
            this.textBoxLog.ReadOnly = true;
            this.textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxLog.Size = new System.Drawing.Size(414, 280);
            // 
            // GuiForm
            // 
            this.ClientSize = new System.Drawing.Size(438, 364);
            this.Controls.Add(this.comboBoxPort);
            this.Controls.Add(this.comboBoxBaud);
            this.Controls.Add(this.checkBoxRts);
            this.Controls.Add(this.checkBoxRs485);
            this.Controls.Add(this.numericUpDownAddress);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.buttonReadFlash);
            this.Controls.Add(this.progressBarFlashProgram);
            this.Controls.Add(this.textBoxLog);
            this.Name = "GuiForm";
            this.Text = "Cluster Helper Diag Tool";
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownAddress)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        internal System.Windows.Forms.ComboBox comboBoxPort;
        private System.Windows.Forms.ComboBox comboBoxBaud;
        internal System.Windows.Forms.CheckBox checkBoxRts;
        internal System.Windows.Forms.CheckBox checkBoxRs485;
        internal System.Windows.Forms.NumericUpDown numericUpDownAddress;
        private System.Windows.Forms.Button buttonUpdate;
        private System.Windows.Forms.Button buttonReadFlash;
        public System.Windows.Forms.ProgressBar progressBarFlashProgram;
        public System.Windows.Forms.TextBox textBoxLog;
    }
}
