using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using BootloaderTools;
using HexFileTools;

namespace Cluster_Helper_Diag_Tool_V2 {
    /// <summary>
    /// Main window: Bootloader logs into textBoxLog and moves progressBarFlashProgram through
    /// myForm, so the runs stay on the UI thread.
    /// </summary>
    public partial class GuiForm : Form {
        public static GuiForm myForm;
        /// <summary>
        /// Whether the DL file loaded; UploadFlash refuses to start without it.
        /// </summary>
        public bool dlFileLoaded = false;
        public bool rts_enable = true;
        internal Bootloader myBootloader;
        internal HexFile myHexFile;

        public GuiForm() {
            InitializeComponent();
            myForm = this;
            myBootloader = new Bootloader();
            myHexFile = new HexFile();
            comboBoxPort.Items.AddRange(SerialPort.GetPortNames());
            if (comboBoxPort.Items.Count > 0) {
                comboBoxPort.SelectedIndex = 0;
            }

            dlFileLoaded = myHexFile.Load(Properties.Resources.raidercrusader);
            if (dlFileLoaded) {
                textBoxLog.AppendText("DL File loaded, " + (myHexFile.bufferLength - myHexFile.hexStartSegmentAddress) + " bytes from 0x" + myHexFile.hexStartSegmentAddress.ToString("X") + ".\r\n");
            }
            else {
                textBoxLog.AppendText("DL File could not be loaded.\r\n");
            }
        }

        /// <summary>
        /// Copies the window's choices into the loader, connects and puts the device in
        /// programming mode.
        /// </summary>
        private bool StartLoader() {
            rts_enable = checkBoxRts.Checked;
            myBootloader.flagRs485 = checkBoxRs485.Checked;
            myBootloader.busTargetsActiveAddress = (int)numericUpDownAddress.Value;
            return (myBootloader.Connect(comboBoxPort.Text, int.Parse(comboBoxBaud.Text)) && myBootloader.UploadFlash() && myBootloader.ReadBootloaderVersion());
        }

        private bool SetAddress(int address) {
            textBoxLog.AppendText("\r\nSetting address... ");
            return (myBootloader.SetAddress(address));
        }

        internal bool RunUpdate() {
            bool result = false;
            if (StartLoader()) {
                // A device with no firmware answers this with failure; the update goes on.
                myBootloader.ReadTargetFirmwareVersion();
                textBoxLog.AppendText("\r\nLoader version " + myBootloader.versionBootloaderMajor + "." + myBootloader.versionBootloaderMinor + ", firmware version " + myBootloader.versionFirmwareTargetMajor + "." + myBootloader.versionFirmwareTargetMinor);
                result = SetAddress(myHexFile.hexStartSegmentAddress) && myBootloader.FlashWrite(myHexFile) && myBootloader.Exit();
            }
            myBootloader.CloseConnection();
            textBoxLog.AppendText("\r\n");
            return (result);
        }

        /// <summary>
        /// Returns the flash read from the device, or null when a step failed.
        /// </summary>
        internal HexFile RunReadFlash() {
            HexFile flash = new HexFile();
            bool result = StartLoader() && SetAddress(0) && myBootloader.FlashRead(flash) && myBootloader.Exit();
            myBootloader.CloseConnection();
            textBoxLog.AppendText("\r\n");
            return (result ? flash : null);
        }

        private void buttonUpdate_Click(object sender, EventArgs e) {
            RunUpdate();
        }

        private void buttonReadFlash_Click(object sender, EventArgs e) {
            HexFile flash = RunReadFlash();
            if (flash == null) {
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog()) {
                if (dialog.ShowDialog() == DialogResult.OK) {
                    using (FileStream file = File.Create(dialog.FileName)) {
                        file.Write(flash.buffer, 0, flash.bufferLength);
                    }
                    textBoxLog.AppendText("Flash saved to " + dialog.FileName + ".\r\n");
                }
            }
        }
    }
}
