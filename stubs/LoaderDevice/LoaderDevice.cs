// Stand-in for the device's serial loader, for use on a pseudo-terminal made by socat: reads the
// line on standard input, answers on standard output and logs to standard error. The real device
// can't be had here; this serves the loader commands that Bootloader.cs sends, on a flash kept in
// a file.
using System;
using System.IO;
using CrcTools;

namespace LoaderDevice
{
    class LoaderDevice
    {
        private const byte cSTX = 0x02;
        private const byte cETX = 0x03;
        private const byte cESC = 0x1b;
        private static readonly byte[] cIDENTIFIER = { 0x02, 0x73, 0x77, 0x61, 0x70, 0x68, 0x03 };

        private static Stream myOutput;
        private static crcCCITT myCrc = new crcCCITT();
        private static byte[] flash;
        private static string flashFile;
        private static int address = -1;
        private static int pointer = 0;
        private static int readable = int.MaxValue;
        private static bool waitingAutobaud = true;

        static int Main(string[] args)
        {
            int size = 65536;
            byte autobaud = 0x58;
            byte[] loader = { 1, 0 };
            byte[] firmware = null;

            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--flash": flashFile = value; break;
                    case "--size": size = int.Parse(value); break;
                    case "--autobaud": autobaud = (byte)value[0]; break;
                    case "--address": address = int.Parse(value); break;
                    case "--readable": readable = int.Parse(value); break;
                    case "--loader": loader = Version(value); break;
                    case "--firmware": firmware = Version(value); break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return (2);
                }
            }

            flash = new byte[size];
            for (int i = 0; i < size; i++)
            {
                flash[i] = 0xFF;
            }
            if ((flashFile != null) && File.Exists(flashFile))
            {
                byte[] saved = File.ReadAllBytes(flashFile);
                Array.Copy(saved, flash, Math.Min(saved.Length, size));
            }

            Stream input = Console.OpenStandardInput();
            myOutput = Console.OpenStandardOutput();
            byte[] frame = new byte[4096];
            int frameLength = -1;
            bool escape = false;
            bool frameSeen = false;
            int byteNext;

            Console.Error.WriteLine("loader: running application, waiting for '" + (char)autobaud + "'");
            while ((byteNext = input.ReadByte()) >= 0)
            {
                // The tool resets the device by DTR before its autobaud characters; a pty has no DTR,
                // so an autobaud character between frames after a frame counts as that reset.
                if ((byteNext == autobaud) && (frameLength < 0) && (waitingAutobaud || frameSeen))
                {
                    Console.Error.WriteLine("loader: programming mode");
                    waitingAutobaud = false;
                    frameSeen = false;
                    Send(cIDENTIFIER, cIDENTIFIER.Length);
                }
                else if (waitingAutobaud)
                {
                    // The application ignores the line.
                }
                else if (byteNext == cSTX)
                {
                    frameLength = 0;
                    escape = false;
                    frameSeen = true;
                }
                else if (frameLength < 0)
                {
                    // Outside STX...ETX: dropped.
                }
                else if (byteNext == cESC)
                {
                    escape = true;
                }
                else if (byteNext == cETX)
                {
                    Serve(frame, frameLength, loader, firmware);
                    frameLength = -1;
                }
                else if (frameLength < frame.Length)
                {
                    frame[frameLength++] = (byte)(escape ? byteNext - 0x80 : byteNext);
                    escape = false;
                }
            }
            return (0);
        }

        private static byte[] Version(string text)
        {
            string[] parts = text.Split('.');
            return (new byte[] { byte.Parse(parts[0]), byte.Parse(parts[1]) });
        }

        private static void Send(byte[] data, int length)
        {
            myOutput.Write(data, 0, length);
            myOutput.Flush();
        }

        private static void Save()
        {
            if (flashFile != null)
            {
                File.WriteAllBytes(flashFile, flash);
            }
        }

        /// <summary>
        /// Checks one unescaped frame (payload and CRC, high byte first) and answers it.
        /// </summary>
        private static void Serve(byte[] frame, int length, byte[] loader, byte[] firmware)
        {
            if (length < 3)
            {
                return;
            }
            myCrc.Init();
            myCrc.Update(frame, length - 2);
            myCrc.Complete();
            if (myCrc.Get() != (frame[length - 2] << 8) + frame[length - 1])
            {
                Console.Error.WriteLine("loader: CRC error, no answer");
                return;
            }

            int start = 0;
            if (address >= 0)
            {
                // On the bus the first byte is the target; start-application for 0 is for all.
                if ((frame[0] == 0) && (length == 4) && (frame[1] == 0x18))
                {
                    Console.Error.WriteLine("loader: start application (bus)");
                    Save();
                    waitingAutobaud = true;
                    return;
                }
                if (frame[0] != address)
                {
                    return;
                }
                start = 1;
            }

            byte command = frame[start];
            int dataLength = length - 2 - start - 1;
            int data = start + 1;
            byte[] answer = new byte[300];
            int answerLength = 0;

            switch (command)
            {
                case 0x11:
                    answer[answerLength++] = 0x88;
                    answer[answerLength++] = loader[0];
                    answer[answerLength++] = loader[1];
                    break;
                case 0x12:
                    answer[answerLength++] = (byte)((firmware != null) ? 0x92 : 0x12);
                    if (firmware != null)
                    {
                        answer[answerLength++] = firmware[0];
                        answer[answerLength++] = firmware[1];
                    }
                    break;
                case 0x21:
                    int target = (frame[data] << 24) | (frame[data + 1] << 16) | (frame[data + 2] << 8) | frame[data + 3];
                    bool inside = (dataLength == 4) && (target >= 0) && (target < flash.Length);
                    if (inside)
                    {
                        pointer = target;
                    }
                    answer[answerLength++] = (byte)(inside ? 0x88 : 0x80);
                    break;
                case 0x22:
                    if (dataLength == 0)
                    {
                        Save();
                        answer[answerLength++] = 0x88;
                    }
                    else if (pointer + dataLength <= flash.Length)
                    {
                        Array.Copy(frame, data, flash, pointer, dataLength);
                        pointer += dataLength;
                        answer[answerLength++] = 0x88;
                    }
                    else
                    {
                        answer[answerLength++] = 0x80;
                    }
                    break;
                case 0x23:
                    int count = Math.Min(frame[data], flash.Length - pointer);
                    if (pointer + count > readable)
                    {
                        // Read-protected flash: the plain command code, meaning failure.
                        answer[answerLength++] = 0x23;
                        break;
                    }
                    answer[answerLength++] = 0xA3;
                    Array.Copy(flash, pointer, answer, answerLength, count);
                    answerLength += count;
                    pointer += count;
                    break;
                case 0x18:
                    Console.Error.WriteLine("loader: start application");
                    answer[answerLength++] = 0x98;
                    Save();
                    waitingAutobaud = true;
                    break;
                default:
                    answer[answerLength++] = command;
                    break;
            }
            Console.Error.WriteLine("loader: command 0x" + command.ToString("X2") + ", " + dataLength + " data bytes, answer 0x" + answer[0].ToString("X2"));
            Answer(answer, answerLength);
        }

        /// <summary>
        /// Sends STX, address on the bus, payload and CRC with 02, 03 and 1B escaped, then ETX.
        /// </summary>
        private static void Answer(byte[] answer, int answerLength)
        {
            byte[] payload = new byte[answerLength + 3];
            int length = 0;
            if (address >= 0)
            {
                payload[length++] = (byte)address;
            }
            Array.Copy(answer, 0, payload, length, answerLength);
            length += answerLength;
            myCrc.Init();
            myCrc.Update(payload, length);
            myCrc.Complete();
            payload[length++] = (byte)(myCrc.Get() >> 8);
            payload[length++] = (byte)(myCrc.Get() & 0xFF);

            byte[] escaped = new byte[2 * length + 2];
            int escapedLength = 0;
            escaped[escapedLength++] = cSTX;
            for (int i = 0; i < length; i++)
            {
                if ((payload[i] == cSTX) || (payload[i] == cETX) || (payload[i] == cESC))
                {
                    escaped[escapedLength++] = cESC;
                    escaped[escapedLength++] = (byte)(payload[i] + 0x80);
                }
                else
                {
                    escaped[escapedLength++] = payload[i];
                }
            }
            escaped[escapedLength++] = cETX;
            Send(escaped, escapedLength);
        }
    }
}
