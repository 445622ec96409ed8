/*
 * These xUnit tests drive a GuiForm through RunUpdate and RunReadFlash against a LoaderDevice
 * process, which socat attaches to a pseudo-terminal at a fixed path. The device keeps its flash
 * in a temp file. They also check HexFile parsing and the CCITT CRC directly. xUnit builds a new
 * instance for each test, so every test gets a fresh form and flash file, and Dispose tears them
 * down. StartDevice must run before any Run call that expects an answer. Results are read back
 * from the form's log text, its progress bar and the flash file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Cluster_Helper_Diag_Tool_V2;
using CrcTools;
using HexFileTools;
using Xunit;

// The window is reached through the static GuiForm.myForm, so one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cluster_Helper_Diag_Tool_V2.Tests
{
    public class GuiFormTests : IDisposable
    {
        private const string cPORT = "/tmp/ttyCHtest";
        /// <summary>
        /// Starts as an empty temp file, so each test sees a device with blank flash unless it
        /// writes bytes here first.
        /// </summary>
        private readonly string flashFile = Path.GetTempFileName();
        private readonly GuiForm myForm = new GuiForm();
        private Process myDevice;

        /// <summary>
        /// Puts the loader stand-in on a socat pty, as stubs/start does, and types its port.
        /// </summary>
        private void StartDevice(string options)
        {
            string device = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LoaderDevice.exe");
            // A stale link from an earlier run would end the wait loop below before socat has made
            // the new pty.
            File.Delete(cPORT);
            // socat opens a raw pty with echo off and ignoreeof, links it at cPORT, and runs the
            // device under mono on the other end. Extra options are appended after the fixed
            // loader and firmware versions.
            myDevice = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,ignoreeof,link=" + cPORT + " EXEC:\"mono " + device + " --flash " + flashFile + " --loader 1.2 --firmware 3.4 " + options + "\"") { UseShellExecute = false });
            // Waits up to 100 × 100 ms, about 10 s, for the link. If it never appears, the test
            // goes on and fails when the port is opened.
            for (int i = 0; (i < 100) && !File.Exists(cPORT); i++)
            {
                Thread.Sleep(100);
            }
            myForm.comboBoxPort.Text = cPORT;
        }

        public void Dispose()
        {
            if (myDevice != null)
            {
                myDevice.Kill();
                // Waiting for exit means the device has let go of the flash file before the file
                // is deleted below.
                myDevice.WaitForExit();
            }
            myForm.Dispose();
            File.Delete(flashFile);
        }

        private void AssertImageInFlash()
        {
            byte[] flash = File.ReadAllBytes(flashFile);
            // The DL image covers exactly 0x1000 to 0x10FF. The bytes on either side stay 0xFF,
            // and each byte inside equals its offset, 0 to 255.
            Assert.Equal(0xFF, flash[0x0FFF]);
            for (int i = 0; i < 256; i++)
            {
                Assert.Equal(i, flash[0x1000 + i]);
            }
            Assert.Equal(0xFF, flash[0x1100]);
        }

        [Fact]
        public void StartLoadsTheEmbeddedDlFile()
        {
            Assert.True(myForm.dlFileLoaded);
            Assert.Equal(0x1000, myForm.myHexFile.hexStartSegmentAddress);
            // bufferLength is one past the last address, 0x1000 + 0x100, because the buffer is
            // indexed by absolute address.
            Assert.Equal(0x1100, myForm.myHexFile.bufferLength);
            Assert.Equal(0xAB, myForm.myHexFile.buffer[0x10AB]);
            Assert.Contains("DL File loaded", myForm.textBoxLog.Text);
        }

        [Fact]
        public void HexFileChecksAndPlacesRecords()
        {
            // Bytes 01+10+00+00+01 sum to 0x12, so the checksum must be 0xEE. EF makes Load reject
            // the text.
            Assert.False(new HexFile().Load(Encoding.ASCII.GetBytes(":0110000001EF\n:00000001FF\n")));

            HexFile hex = new HexFile();
            // The type 04 record sets the upper address to 0x0001, so data at 0x0010 lands at
            // 0x10010. The unwritten bytes below it read as 0xFF.
            Assert.True(hex.Load(Encoding.ASCII.GetBytes(":020000040001F9\r\n:02001000AA55EF\r\n:00000001FF\r\n")));
            Assert.Equal(0x10010, hex.hexStartSegmentAddress);
            Assert.Equal(0x10012, hex.bufferLength);
            Assert.Equal(0xAA, hex.buffer[0x10010]);
            Assert.Equal(0x55, hex.buffer[0x10011]);
            Assert.Equal(0xFF, hex.buffer[0x1000F]);
            Assert.Equal(0xFF, hex.buffer[0x10]);
        }

        [Fact]
        public void CrcGivesTheCcittCheckValue()
        {
            crcCCITT crc = new crcCCITT();
            crc.Init();
            crc.Update(Encoding.ASCII.GetBytes("123456789"), 9);
            crc.Complete();
            // 0x29B1 is the published check value of CRC-16/CCITT-FALSE over "123456789".
            Assert.Equal(0x29B1, crc.Get());
        }

        [Fact]
        public void UpdateOnAMissingPortFailsAndLeavesItClosed()
        {
            myForm.comboBoxPort.Text = "/dev/ttyNONE";
            Assert.False(myForm.RunUpdate());
            Assert.Contains("Failure, could not open COM port.", myForm.textBoxLog.Text);
            Assert.False(myForm.myBootloader.ComPortConnected());
        }

        [Fact]
        public void UpdateWritesTheDlFileToTheDevice()
        {
            StartDevice("");
            Assert.True(myForm.RunUpdate());
            AssertImageInFlash();
            Assert.Contains("Loader version 1.2, firmware version 3.4", myForm.textBoxLog.Text);
            // 1000 is the bar's value once the whole image has been written.
            Assert.Equal(1000, myForm.progressBarFlashProgram.Value);
        }

        [Fact]
        public void ReadFlashReturnsTheDevicesFlash()
        {
            byte[] flash = new byte[65536];
            // A fixed seed gives repeatable, varied content, so any misplaced byte in the 64 KiB
            // read shows up.
            new Random(1).NextBytes(flash);
            File.WriteAllBytes(flashFile, flash);
            StartDevice("");

            HexFile read = myForm.RunReadFlash();
            Assert.NotNull(read);
            Assert.Equal(flash.Length, read.bufferLength);
            byte[] bytes = new byte[read.bufferLength];
            Array.Copy(read.buffer, bytes, read.bufferLength);
            Assert.Equal(flash, bytes);

            // A device that refuses a read (plain command code) gives no flash to save.
            myDevice.Kill();
            myDevice.WaitForExit();
            StartDevice("--readable 128");
            Assert.Null(myForm.RunReadFlash());
            Assert.Contains("failed during flash reading.", myForm.textBoxLog.Text);
        }

        [Fact]
        public void UploadFlashNeedsTheRightRtsAndADlFile()
        {
            StartDevice("");
            myForm.checkBoxRts.Checked = false;
            // With RTS off the device never answers the first request, so the version read is
            // never reached.
            Assert.False(myForm.RunUpdate());
            Assert.Contains("timeout #0", myForm.textBoxLog.Text);
            Assert.DoesNotContain("Reading Loader version", myForm.textBoxLog.Text);

            myForm.checkBoxRts.Checked = true;
            // With no DL file, the update stops after connecting and closes the port again.
            myForm.dlFileLoaded = false;
            Assert.False(myForm.RunUpdate());
            Assert.EndsWith("DL File error.\r\n", myForm.textBoxLog.Text);
            Assert.False(myForm.myBootloader.ComPortConnected());

            myForm.dlFileLoaded = true;
            // Calling UploadFlash directly, without an open connection, fails and logs a prompt to
            // connect.
            Assert.False(myForm.myBootloader.UploadFlash());
            Assert.EndsWith("Not connected. Please connect.", myForm.textBoxLog.Text);
        }

        [Fact]
        public void Rs485UpdateAnswersOnlyTheDevicesAddress()
        {
            StartDevice("--address 5");
            myForm.checkBoxRs485.Checked = true;
            myForm.numericUpDownAddress.Value = 5;
            Assert.True(myForm.RunUpdate());
            AssertImageInFlash();

            myForm.numericUpDownAddress.Value = 6;
            // The device keeps quiet for address 6, so the first request after connecting times
            // out.
            Assert.False(myForm.RunUpdate());
            Assert.EndsWith("Reading Loader version... timeout.\r\n", myForm.textBoxLog.Text);
        }
    }
}
