/*
 * Drives a serial bootloader on a target device: it opens a COM port, pulses DTR and sends
 * autobaud bytes until the device answers with a fixed identifier sequence, then exchanges framed
 * commands to read versions, set an address, write or read flash and start the application. Each
 * command method fills the shared sendBuffer and sendBufferLength, calls SendFrame, then calls
 * ReceiveFrame and inspects receiveBuffer[0]. SendFrame and ReceiveFrame wrap payloads between
 * start and end bytes with escaping and a big-endian CRC, and in RS485 mode they add or strip the
 * active target address. Connect must open the port before UploadFlash will proceed, and Exit
 * closes the port after the start command. Results and progress go straight to the GUI form's log
 * and progress bar.
 */
using System;
using System.IO.Ports;
using System.Text;
using CrcTools;
using System.Threading;
using System.Windows.Forms;
using Cluster_Helper_Diag_Tool_V2;

namespace BootloaderTools
{
    /// <summary>
    /// Holds one port, one CRC engine and one pair of buffers, so calls must not overlap: each
    /// command overwrites what the previous reply left in the buffers.
    /// </summary>
    class Bootloader
    {
        /// <summary>
        /// Payload of the next frame without framing; SendFrame shifts it right by one for the
        /// RS485 address and appends two CRC bytes in place, so a payload must leave room for those
        /// extra bytes.
        /// </summary>
        public byte[] sendBuffer;
        /// <summary>
        /// Unescaped bytes of the last reply; after a CRC match the payload starts at index 0, with
        /// the address byte already removed in RS485 mode.
        /// </summary>
        public byte[] receiveBuffer;
        /// <summary>
        /// Size of both buffers; ReceiveFrame also stops storing at this count.
        /// </summary>
        public const int cBUFFERLENGTH = 1024;
        public const int cCRC_RETRIES = 3;
        /// <summary>
        /// Number of autobaud bytes written after each reset in UploadFlash.
        /// </summary>
        private const int cAUTOBAUDREPEAT = 16;
        /// <summary>
        /// Largest data chunk per FlashWrite frame, and the byte count FlashRead asks for.
        /// </summary>
        private const int cBYTES_PER_FRAME = 64;

        /// <summary>
        /// Command codes sent as the first payload byte. Replies take two forms: some commands are
        /// answered with cCMD_ANS_SUCCESS or cCMD_ANS_FAIL, others echo the command with 0x80 added
        /// on success (0x12 becomes 0x92) and echo it unchanged on failure.
        /// </summary>
        private const byte cCMD_READ_VERSION_BOOTLOADER = 0x11;
        private const byte cCMD_READ_VERSION_FIRMWARE = 0x12;

        private const byte cCMD_START_APPLICATION = 0x18;

        private const byte cCMD_SET_ADDRESS = 0x21;
        private const byte cCMD_FLASH_WRITE_DATA = 0x22;
        private const byte cCMD_FLASH_READ_DATA = 0x23;
        private const byte cCMD_EEPROM_WRITE_DATA = 0x24;
        private const byte cCMD_EEPROM_READ_DATA = 0x25;

        /// <summary>
        /// Generic reply codes, checked by ReadBootloaderVersion, SetAddress and FlashWrite.
        /// </summary>
        private const byte cCMD_ANS_FAIL = 0x80;
        private const byte cCMD_ANS_WAIT = 0x81;
        private const byte cCMD_ANS_SUCCESS = 0x88;

        /// <summary>
        /// Versions stay -1 until a matching reply fills them; ReadTargetFirmwareVersion sets its
        /// pair back to -1 on a timeout or a failure reply.
        /// </summary>
        public int versionBootloaderMajor = -1;
        public int versionBootloaderMinor = -1;
        public int versionFirmwareTargetMajor = -1;
        public int versionFirmwareTargetMinor = -1;
        public int sendBufferLength = 0;
        public int receiveBufferLength = 0;
        /// <summary>
        /// When set, every frame carries busTargetsActiveAddress as its first byte, and a reply
        /// from another address is reported as a timeout.
        /// </summary>
        public bool flagRs485 = false;
        public int busTargetsActiveAddress = 0;
        int busTargetsNumberOf = 0;
        int[] busTargetsAvailableAddresses;

        public SerialPort myComPort;
        /// <summary>
        /// Shared by SendFrame and ReceiveFrame; each use runs Init, Update and Complete in that
        /// order before reading Get.
        /// </summary>
        private CrcTools.crcCCITT myCrc;

        private byte[] autobaudCharacter = { 0x58 }; // 0x58 (X) or 0x44 (D)
        private byte[] autobaudEndCharacter = { cCMD_ANS_FAIL };
        private byte[] addressingEndCharacter = { cCMD_ANS_WAIT };
        /// <summary>
        /// Framing bytes: start and end delimit a frame, and any payload or CRC byte equal to one
        /// of these three is sent as the escape byte followed by that value plus 0x80.
        /// </summary>
        private byte[] startOfFrame = { 0x02 };
        private byte[] endOfFrame = { 0x03 };
        private byte[] escapeCharacter = { 0x1b };
        /// <summary>
        /// Sequence the device sends once it is in bootloader mode; UploadFlash waits for it by
        /// using it as the port's NewLine.
        /// </summary>
        private byte[] bootloaderIdentifier = { 0x02, 0x73, 0x77, 0x61, 0x70, 0x68, 0x03 };
        private string foo;
        private bool statusConnected = false;
        private bool flagFirmwareVersionAvailable = true;

        /// <summary>
        /// Creates the port unconfigured; Connect sets its parameters before opening it.
        /// </summary>
        public Bootloader() {
            myComPort = new SerialPort();
            myCrc = new crcCCITT();
            sendBuffer = new byte[Bootloader.cBUFFERLENGTH];
            receiveBuffer = new byte[Bootloader.cBUFFERLENGTH];
            this.busTargetsAvailableAddresses = new int[128];
        }

        public bool IsConnected() {
            return (this.statusConnected);
        }

        /// <summary>
        /// Reports only whether the port is open, unlike IsConnected, which returns the flag that
        /// UploadFlash sets when the identifier arrives.
        /// </summary>
        public bool ComPortConnected() {
            return (this.myComPort.IsOpen);
        }

        /// <summary>
        /// Configures 8 data bits, no parity, one stop bit and no handshake at the given rate, with
        /// RTS high and DTR low, then opens the port. An exception from Open is only logged, and
        /// the result comes from IsOpen afterwards, so a port that was already open also returns
        /// true.
        /// </summary>
        public bool Connect(string port, int baudrate) {
            GuiForm.myForm.progressBarFlashProgram.Value = 0;
                       
            if (!myComPort.IsOpen) {
                myComPort.BaudRate = baudrate;
                myComPort.DataBits = 8;
                myComPort.Handshake = Handshake.None;
                myComPort.StopBits = StopBits.One;
                myComPort.Parity = Parity.None;
                myComPort.PortName = port;
              
                myComPort.RtsEnable = true;
                myComPort.DtrEnable = false;

                myComPort.NewLine = (char)endOfFrame[0] + "";
                // This 2000 ms limit bounds each ReadLine in UploadFlash and each ReadByte in
                // ReceiveFrame.
                myComPort.ReadTimeout = 2000;
                GuiForm.myForm.textBoxLog.AppendText("Opening COM port... ");
                try {
                    myComPort.Open();
                }
                catch (Exception exc) {
                    GuiForm.myForm.textBoxLog.AppendText(exc.GetType().Name + "... ");
                }
            }
            else {
                GuiForm.myForm.textBoxLog.AppendText("Failure, COM port is already open\r\n");
            }
            if (!myComPort.IsOpen) {
                GuiForm.myForm.textBoxLog.AppendText("Failure, could not open COM port.\r\n");
                return (false);
            }
            GuiForm.myForm.textBoxLog.AppendText("done.\r\n");
            return (true);
        }

        /// <summary>
        /// Returns IsOpen after closing, so false means the port is closed.
        /// </summary>
        public bool CloseConnection() {
            myComPort.Close();
            return (myComPort.IsOpen);
        }

        /// <summary>
        /// Pulses DTR high for 50 ms, then low for 50 ms; UploadFlash pulses before each autobaud
        /// attempt and again after a timeout.
        /// </summary>
        public void ResetDevice() {
            myComPort.DtrEnable = true;
            Thread.Sleep(50);

            myComPort.DtrEnable = false;
            Thread.Sleep(50);
        }

        /// <summary>
        /// Tries up to two times to bring the device into bootloader mode: reset, send 16 autobaud
        /// bytes, then block until the identifier sequence arrives. On success it sets
        /// statusConnected, discards pending input and sets NewLine back to the end-of-frame byte.
        /// </summary>
        public bool UploadFlash() {
            // Counts the remaining attempts; starting at 2 gives two rounds, and setting it to 0
            // ends the loop.
            int timeout = 2;
            if (!myComPort.IsOpen) {
                GuiForm.myForm.textBoxLog.AppendText("Not connected. Please connect.");
                return (false);
            }

            // Without a loaded file, no reset or autobaud attempt is made.
            if(!GuiForm.myForm.dlFileLoaded) {
                timeout = 0;
                GuiForm.myForm.textBoxLog.AppendText("\r\nDL File error.");
            }
            else {
                // RTS follows the form setting, and the same setting picks which autobaud byte is
                // sent.
                myComPort.RtsEnable = GuiForm.myForm.rts_enable;

                if (GuiForm.myForm.rts_enable)
                    autobaudCharacter[0] = 0x58;
                if (GuiForm.myForm.rts_enable == false)
                    autobaudCharacter[0] = 0x44;

                Thread.Sleep(50);

                do {
                    ResetDevice();

                    for (int i = 0; i < cAUTOBAUDREPEAT; i++)
                    {
                        myComPort.Write(this.autobaudCharacter, 0, 1);
                    }
                    statusConnected = false;
                    try
                    {
                        GuiForm.myForm.textBoxLog.AppendText("\r\nAttempting to put Cluster Helper in programming mode... ");

                        // ReadLine returns only once the full identifier sequence has arrived and
                        // skips any bytes before it; otherwise it throws after ReadTimeout.
                        myComPort.NewLine = System.Text.Encoding.ASCII.GetString(bootloaderIdentifier);
                        myComPort.ReadLine();
                        timeout = 0;
                        statusConnected = true;
                    }
                    catch (System.TimeoutException)
                    {
                        // Example: the first timeout takes the count from 2 to 1 and retries; the
                        // second takes it to 0 and leaves the loop with statusConnected false.
                        timeout--;
                        ResetDevice();
                        // Mono's ReadExisting waits for ReadTimeout and throws when nothing has arrived.
                        GuiForm.myForm.textBoxLog.AppendText("timeout #" + timeout + ". \"" + (myComPort.BytesToRead > 0 ? myComPort.ReadExisting() : "") + "\"");
                    }
                } while (timeout > 0);
                // Leaves DTR low whichever way the loop ended.
                myComPort.DtrEnable = false;
            }
            if (statusConnected == false)
            {
                myComPort.NewLine = System.Text.Encoding.ASCII.GetString(endOfFrame);
                return (false);
            }
            
            // Drops anything still pending after the identifier so it is not read as part of the
            // first command reply.
            myComPort.DiscardInBuffer();
            myComPort.NewLine = System.Text.Encoding.ASCII.GetString(endOfFrame);
            return (true);
        }

        /// <summary>
        /// Sends the start-application command, closes the port and judges the reply. In RS485 mode
        /// the frame goes to address 0, the earlier address is restored afterwards, and the result
        /// is true whatever the reply. Otherwise success is the command echoed plus 0x80, that is
        /// 0x98.
        /// </summary>
        public bool Exit() {
            GuiForm.myForm.textBoxLog.AppendText("\r\nStarting application... ");

            this.sendBuffer[0] = Bootloader.cCMD_START_APPLICATION;
            this.sendBufferLength = 1;

            // Saved so that the temporary address 0 used for this frame does not change later
            // commands.
            int tempAddress = this.busTargetsActiveAddress;
            if (this.flagRs485)
            {
                this.busTargetsActiveAddress = 0;
            }
            SendFrame();

            int retVal = ReceiveFrame();
            this.busTargetsActiveAddress = tempAddress;

            // The port is closed before the reply is judged, on every path including failures.
            try
            {
                myComPort.Close();
            }
            catch (Exception exc)
            {
                GuiForm.myForm.textBoxLog.AppendText(exc.GetType().Name + "... ");
            }

            if (this.flagRs485) {
                GuiForm.myForm.textBoxLog.AppendText("done.");
                statusConnected = false;
                return (true);
            }

            if (retVal == -2) {
                GuiForm.myForm.textBoxLog.AppendText("CRC error.");
                statusConnected = false;
                return (false);
            }

            if (retVal == -1) {
                GuiForm.myForm.textBoxLog.AppendText("timeout.");
                statusConnected = false;
                return (false);
            }

            if (receiveBuffer[0] == Bootloader.cCMD_START_APPLICATION + 0x80) {
                GuiForm.myForm.textBoxLog.AppendText("done.");
                statusConnected = false;
                return (true);
            }
            else if (receiveBuffer[0] == Bootloader.cCMD_START_APPLICATION)
            {
                GuiForm.myForm.textBoxLog.AppendText("failed.");
                return (false);
            }
            else
            {
                GuiForm.myForm.textBoxLog.AppendText("EX wrong answer: " + receiveBuffer[0] + " " + System.Text.Encoding.ASCII.GetString(receiveBuffer));
                statusConnected = false;
                return (false);
            }
        }

        /// <summary>
        /// On cCMD_ANS_SUCCESS, reply bytes 1 and 2 become major and minor; for example, a reply of
        /// 0x88 0x01 0x04 gives version 1.4.
        /// </summary>
        public bool ReadBootloaderVersion() {
            GuiForm.myForm.textBoxLog.AppendText("\r\nReading Loader version... ");

            this.sendBuffer[0] = Bootloader.cCMD_READ_VERSION_BOOTLOADER;
            this.sendBufferLength = 1;
            SendFrame();

            int retVal = ReceiveFrame();

            if (retVal == -2) {
                GuiForm.myForm.textBoxLog.AppendText("CRC error.");
                return (false);
            }

            if (retVal == -1) {
                GuiForm.myForm.textBoxLog.AppendText("timeout.");
                return (false);
            }

            if (receiveBuffer[0] == Bootloader.cCMD_ANS_SUCCESS)
            {
                this.versionBootloaderMajor = this.receiveBuffer[1];
                this.versionBootloaderMinor = this.receiveBuffer[2];
                GuiForm.myForm.textBoxLog.AppendText("done.");
                return (true);
            }
            else if (receiveBuffer[0] == Bootloader.cCMD_ANS_FAIL)
            {
                GuiForm.myForm.textBoxLog.AppendText("failed.");
                return (false);
            }
            else
            {
                GuiForm.myForm.textBoxLog.AppendText("RBLV wrong answer: " + receiveBuffer[0] + " " + System.Text.Encoding.ASCII.GetString(receiveBuffer));
                return (false);
            }
        }

        /// <summary>
        /// Success is the command plus 0x80 (0x92), with major and minor in bytes 1 and 2. A
        /// timeout or an unchanged echo resets both to -1, while a CRC error or an unknown reply
        /// keeps the old values.
        /// </summary>
        public bool ReadTargetFirmwareVersion() {
            GuiForm.myForm.textBoxLog.AppendText("\r\nReading target firmware version... ");

            this.sendBuffer[0] = Bootloader.cCMD_READ_VERSION_FIRMWARE;
            this.sendBufferLength = 1;
            SendFrame();

            int retVal = ReceiveFrame();

            if (retVal == -2) {
                GuiForm.myForm.textBoxLog.AppendText("CRC error.");
                return (false);
            }

            if (retVal == -1) {
                GuiForm.myForm.textBoxLog.AppendText("timeout.");
                this.versionFirmwareTargetMajor = -1;
                this.versionFirmwareTargetMinor = -1;
                return (false);
            }

            if (receiveBuffer[0] == Bootloader.cCMD_READ_VERSION_FIRMWARE + 0x80) 
            {
                GuiForm.myForm.textBoxLog.AppendText("done.");
                this.versionFirmwareTargetMajor = this.receiveBuffer[1];
                this.versionFirmwareTargetMinor = this.receiveBuffer[2];
                return (true);
            }
            else if (receiveBuffer[0] == Bootloader.cCMD_READ_VERSION_FIRMWARE)
            {
                GuiForm.myForm.textBoxLog.AppendText("failed.");
                this.versionFirmwareTargetMajor = -1;
                this.versionFirmwareTargetMinor = -1;
                return (false);
            }
            else
            {
                this.receiveBuffer[this.receiveBufferLength] = 0;
                GuiForm.myForm.textBoxLog.AppendText("RTFV wrong answer: " + receiveBuffer[0] + " " + System.Text.Encoding.ASCII.GetString(receiveBuffer));
                return (false);
            }
        }

        /// <summary>
        /// Sends the address as four bytes, most significant first: 0x00012345 goes out as 00 01 23
        /// 45 after the command byte 0x21. Each shifted value is masked to 8 bits, so a negative
        /// address sends its two's-complement bytes.
        /// </summary>
        public bool SetAddress(int address)
        {
            this.sendBuffer[0] = Bootloader.cCMD_SET_ADDRESS;
            this.sendBuffer[1] = (byte)((address >> 24) & 0xFF);
            this.sendBuffer[2] = (byte)((address >> 16) & 0xFF);
            this.sendBuffer[3] = (byte)((address >> 8) & 0xFF);
            this.sendBuffer[4] = (byte)(address & 0xFF);
            this.sendBufferLength = 5;
            SendFrame();

            int retVal = ReceiveFrame();

            if (retVal == -2)
            {
                GuiForm.myForm.textBoxLog.AppendText("CRC error.");
                return (false);
            }

            if (retVal == -1)
            {
                GuiForm.myForm.textBoxLog.AppendText("timeout.");
                return (false);
            }

            if (receiveBuffer[0] == Bootloader.cCMD_ANS_SUCCESS)
            {
                GuiForm.myForm.textBoxLog.AppendText("done.");
                return (true);
            }
            else if (receiveBuffer[0] == Bootloader.cCMD_ANS_FAIL)
            {
                GuiForm.myForm.textBoxLog.AppendText("failed.");
                return (false);
            }
            else
            {
                this.receiveBuffer[this.receiveBufferLength] = 0;
                GuiForm.myForm.textBoxLog.AppendText("SA wrong answer: " + receiveBuffer[0] + " " + System.Text.Encoding.ASCII.GetString(receiveBuffer));
                return (false);
            }
        }

        /// <summary>
        /// Streams hex.buffer from hexStartSegmentAddress up to bufferLength in frames made of the
        /// command byte plus at most 64 data bytes, waiting for cCMD_ANS_SUCCESS after each one,
        /// then sends the bare command byte to finish. A CRC error, timeout, failure or unknown
        /// reply returns false at once, with the earlier frames already sent.
        /// </summary>
        public bool FlashWrite(HexFileTools.HexFile hex) {
            GuiForm.myForm.textBoxLog.AppendText("\r\nUpdating Cluster Helper... ");
            bool flagLastFrame = false;
            int retVal = 0;
            int tempAddress = hex.hexStartSegmentAddress;
            do
            {
                // retVal serves first as the write index into sendBuffer, then as ReceiveFrame's
                // result.
                retVal = 0;
                this.sendBuffer[retVal++] = Bootloader.cCMD_FLASH_WRITE_DATA;
                for (int i = 0; i < Bootloader.cBYTES_PER_FRAME; i++)
                {
                    this.sendBuffer[retVal++] = hex.buffer[tempAddress++];
                    // The bound is tested after each copy, so every data frame holds at least one
                    // byte; for example, 130 bytes from address 0 go out as 64, 64 and 2.
                    if (tempAddress >= hex.bufferLength)
                    {
                        flagLastFrame = true;
                        break;
                    }
                }
                this.sendBufferLength = retVal;
                SendFrame();

                retVal = ReceiveFrame();

                if (retVal == -2)
                {
                    GuiForm.myForm.textBoxLog.AppendText("CRC error during flash programming.");
                    return (false);
                }

                if (retVal == -1)
                {
                    GuiForm.myForm.textBoxLog.AppendText("timeout during flash programming.");
                    return (false);
                }

                if (receiveBuffer[0] == Bootloader.cCMD_ANS_SUCCESS)
                {
                    GuiForm.myForm.textBoxLog.AppendText(".");
                    // Step is Maximum divided by the frame count, e.g. Maximum 1000 with 6400
                    // bytes gives 100 frames and a step of 10; a shorter last frame counts too, so
                    // fewer than 64 bytes make one frame.
                    GuiForm.myForm.progressBarFlashProgram.Increment(GuiForm.myForm.progressBarFlashProgram.Maximum / ((hex.bufferLength + Bootloader.cBYTES_PER_FRAME - 1) / Bootloader.cBYTES_PER_FRAME));
                }
                else if (receiveBuffer[0] == Bootloader.cCMD_ANS_FAIL)
                {
                    GuiForm.myForm.textBoxLog.AppendText("failed during flash programming.");
                    return (false);
                }
                else
                {
                    this.receiveBuffer[this.receiveBufferLength] = 0;
                    GuiForm.myForm.textBoxLog.AppendText("wrong answer: " + receiveBuffer[0] + " " + System.Text.Encoding.ASCII.GetString(receiveBuffer));
                    return (false);
                }

            } while (!flagLastFrame);

            // A frame with only the command byte and no data is the last step of the write; its
            // success drives the bar to Maximum, since Increment clamps there.
            this.sendBuffer[0] = Bootloader.cCMD_FLASH_WRITE_DATA;
            this.sendBufferLength = 1;
            SendFrame();

            retVal = ReceiveFrame();

            if (retVal == -2)
            {
                GuiForm.myForm.textBoxLog.AppendText("CRC error during flash finish.");
                return (false);
            }

            if (retVal == -1)
            {
                GuiForm.myForm.textBoxLog.AppendText("timeout during flash finish.");
                return (false);
            }

            if (receiveBuffer[0] == Bootloader.cCMD_ANS_SUCCESS)
            {
                GuiForm.myForm.textBoxLog.AppendText(".");
                GuiForm.myForm.progressBarFlashProgram.Increment(GuiForm.myForm.progressBarFlashProgram.Maximum);
            }
            else if (receiveBuffer[0] == Bootloader.cCMD_ANS_FAIL)
            {
                GuiForm.myForm.textBoxLog.AppendText("failed during flash finish.");
                return (false);
            }
            else
            {
                this.receiveBuffer[this.receiveBufferLength] = 0;
                GuiForm.myForm.textBoxLog.AppendText("wrong answer: " + receiveBuffer[0] + " " + System.Text.Encoding.ASCII.GetString(receiveBuffer));
                return (false);
            }

            GuiForm.myForm.textBoxLog.AppendText(" done.");
            return (true);
        }
        
        /// <summary>
        /// Repeatedly asks for 64 bytes and appends each reply's data, which follows the status
        /// byte 0xA3, to hex.buffer from index 0. A success reply with no data marks the end and
        /// sets hex.bufferLength to the total, so replies with 64, 64 and then 0 data bytes give
        /// 128. Once the stored count passes cBUFFERSIZE, the loop ends and returns false.
        /// </summary>
        public bool FlashRead(HexFileTools.HexFile hex) {
            GuiForm.myForm.textBoxLog.AppendText("\r\nReading flash memory... ");

            int sendBufferLocation = 0;
            int receiveLength, i;
            int bufferloc = 0;

            do
            {
                sendBufferLocation = 0;
                this.sendBuffer[sendBufferLocation++] = Bootloader.cCMD_FLASH_READ_DATA;
                // The second payload byte is the requested byte count.
                this.sendBuffer[sendBufferLocation++] = cBYTES_PER_FRAME;
                this.sendBufferLength = sendBufferLocation;
                SendFrame();

                receiveLength = ReceiveFrame();

                if (receiveLength == -2)
                {
                    GuiForm.myForm.textBoxLog.AppendText("CRC error during flash reading.");
                    return (false);
                }

                if (receiveLength == -1)
                {
                    GuiForm.myForm.textBoxLog.AppendText("timeout during flash reading.");
                    return (false);
                }

                if (receiveBuffer[0] == (Bootloader.cCMD_FLASH_READ_DATA + 0x80))
                {
                    GuiForm.myForm.textBoxLog.AppendText(".");
                    GuiForm.myForm.progressBarFlashProgram.Increment((bufferloc * 1000) / hex.cBUFFERSIZE);

                    if (receiveLength > 1)
                    {
                        // copy data if the reply holds more than the status byte
                        for (i = 1; i < receiveLength; i++)
                        {
                            hex.buffer[bufferloc++] = this.receiveBuffer[i];
                        }
                    }
                    else
                    {
                        GuiForm.myForm.textBoxLog.AppendText("done.");
                        GuiForm.myForm.progressBarFlashProgram.Increment(1000000);
                        
                        hex.bufferLength = bufferloc;
                        return (true);
                    }
                }
                else if (this.receiveBuffer[0] == Bootloader.cCMD_FLASH_READ_DATA)
                {
                    GuiForm.myForm.textBoxLog.AppendText("failed during flash reading.");
                    return (false);
                }
                else
                {
                    this.receiveBuffer[this.receiveBufferLength] = 0;
                    GuiForm.myForm.textBoxLog.AppendText("FRD wrong answer: " + receiveBuffer[0] + " " + System.Text.Encoding.ASCII.GetString(receiveBuffer));
                    return (false);
                }

            } while (bufferloc <= hex.cBUFFERSIZE);
            return (false);
        }
       
        /// <summary>
        /// Builds the wire form of sendBuffer: an optional address byte, the payload, then the CRC
        /// high byte and low byte, all escaped between the start and end bytes. For example,
        /// payload 21 00 00 02 00 goes out as 02 21 00 00 1B 82 00, then the escaped CRC bytes,
        /// then 03. Write errors are logged, not thrown.
        /// </summary>
        private void SendFrame()
        {
            int crcData = 0;
            int sendBufferLocation = 0;
            byte[] sendBufferEscaped = new byte[2048];
            int sendBufferEscapedLength = 0;
            // Works on a local length so that sendBufferLength still gives the unframed payload
            // size, though sendBuffer itself is shifted and extended in place.
            int tempSendBufferLength = this.sendBufferLength;

            if (this.flagRs485) {
                // Shifts from the end backwards so no byte is overwritten before it is copied;
                // index 0 then takes the address.
                for (int i = tempSendBufferLength; i >= 0; i--) {
                    this.sendBuffer[i + 1] = this.sendBuffer[i];
                }
                this.sendBuffer[0] = (byte)this.busTargetsActiveAddress;
                tempSendBufferLength++;
            }
            
            myCrc.Init();
            // The CRC covers the address byte too when it is present, but not the framing or
            // escape bytes.
            myCrc.Update(this.sendBuffer, tempSendBufferLength);
            myCrc.Complete();
            crcData = myCrc.Get();
            
            this.sendBuffer[tempSendBufferLength++] = (byte)((crcData >> 8) & 0xFF); //upper byte
            this.sendBuffer[tempSendBufferLength++] = (byte)(crcData & 0xFF); //lower byte

            sendBufferEscaped[sendBufferEscapedLength++] = this.startOfFrame[0];
            do
            {
                byte byteNext = this.sendBuffer[sendBufferLocation];
                // Escaping covers the CRC bytes as well, since they are already in sendBuffer at
                // this point.
                if ((byteNext == this.startOfFrame[0]) || (byteNext == this.endOfFrame[0]) || (byteNext == this.escapeCharacter[0]))
                {
                    sendBufferEscaped[sendBufferEscapedLength++] = this.escapeCharacter[0];
                    byteNext = (byte)(byteNext + 0x80);
                }
                sendBufferEscaped[sendBufferEscapedLength++] = byteNext;
                sendBufferLocation++;
            } while (sendBufferLocation < tempSendBufferLength);
            sendBufferEscaped[sendBufferEscapedLength++] = this.endOfFrame[0];

            try
            {
                myComPort.Write(sendBufferEscaped, 0, sendBufferEscapedLength);
            }
            catch (Exception exc)
            {
                GuiForm.myForm.textBoxLog.AppendText(exc.GetType().Name + "... ");
            }
        }

        /// <summary>
        /// Reads bytes until the end byte, removing escapes, then checks the CRC. Returns the
        /// payload length, -2 on a CRC mismatch, and -1 on a read timeout, on any other exception,
        /// or in RS485 mode when the reply carries another address.
        /// </summary>
        private int ReceiveFrame() {
            byte byteNext;
            int receiveBufferLocation = 0;
            byte escapeAddOn = 0;

            try {
                do {
                    byteNext = (byte)myComPort.ReadByte();

                    // A start byte anywhere restarts the frame, so bytes received before it are
                    // dropped.
                    if (byteNext == this.startOfFrame[0]) {
                        receiveBufferLocation = 0;
                    } else if (byteNext == this.escapeCharacter[0])  {
                        // The escape byte only marks the next data byte, from which 0x80 is then
                        // subtracted: 1B 83 yields 03.
                        escapeAddOn = 0x80;
                    } else if (byteNext == this.endOfFrame[0]) {
                        break;
                    } else {
                        this.receiveBuffer[receiveBufferLocation++] = (byte)(byteNext - escapeAddOn);
                        escapeAddOn = 0;
                    }
                } while (receiveBufferLocation < cBUFFERLENGTH);

                myCrc.Init();
                // The last two stored bytes are the CRC, high byte first, so 12 34 is compared
                // with 0x1234. With fewer than two bytes the index turns negative, and the
                // resulting exception returns -1.
                myCrc.Update(this.receiveBuffer, receiveBufferLocation - 2);
                myCrc.Complete();

                if (((this.receiveBuffer[receiveBufferLocation - 2] * 256) + this.receiveBuffer[receiveBufferLocation - 1]) == myCrc.Get())
                {
                    this.receiveBufferLength = receiveBufferLocation - 2;
                    if (this.flagRs485)
                    {
                        if (this.receiveBuffer[0] != (byte)this.busTargetsActiveAddress)
                        {
                            GuiForm.myForm.textBoxLog.AppendText("\r\naddress doesn't match.");
                            return (-1); 
                        }

                        // Drops the address byte by shifting the payload down one place; the
                        // returned length excludes it.
                        for (int i = 0; i < this.receiveBufferLength; i++)
                        {
                            this.receiveBuffer[i] = this.receiveBuffer[i + 1];
                        }
                        this.receiveBufferLength -= 1;
                    }
                    return (this.receiveBufferLength);
                }
                else
                {
                    return (-2);
                }
            }
            catch (Exception) {
                return(-1);
            }
        }
    }
}
