using System;
using System.Text;

namespace HexFileTools
{
    /// <summary>
    /// Flash image read from an Intel HEX (DL) file; buffer is indexed by absolute address and
    /// bytes no record writes stay 0xFF, as in erased flash.
    /// </summary>
    public class HexFile
    {
        public readonly int cBUFFERSIZE = 0x60000;
        public byte[] buffer;
        public int bufferLength = 0;
        public int hexStartSegmentAddress = 0;

        public HexFile()
        {
            buffer = new byte[cBUFFERSIZE];
            for (int i = 0; i < cBUFFERSIZE; i++)
            {
                buffer[i] = 0xFF;
            }
        }

        /// <summary>
        /// Reads data (00), end-of-file (01), extended segment (02) and extended linear (04)
        /// address records; returns false on a malformed line or a bad checksum.
        /// </summary>
        public bool Load(byte[] dlFile)
        {
            int upperAddress = 0;

            try
            {
                foreach (string rawLine in Encoding.ASCII.GetString(dlFile).Split('\n'))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    if ((line[0] != ':') || (line.Length < 11) || (line.Length % 2 == 0))
                    {
                        return (false);
                    }

                    // Count, address high and low, type, data, checksum: all the bytes add up to
                    // zero.
                    byte[] record = new byte[(line.Length - 1) / 2];
                    int checksum = 0;
                    for (int i = 0; i < record.Length; i++)
                    {
                        record[i] = Convert.ToByte(line.Substring(1 + 2 * i, 2), 16);
                        checksum += record[i];
                    }
                    if ((record.Length != record[0] + 5) || ((checksum & 0xFF) != 0))
                    {
                        return (false);
                    }

                    int address = upperAddress + (record[1] << 8) + record[2];
                    switch (record[3])
                    {
                        case 0x00:
                            Array.Copy(record, 4, buffer, address, record[0]);
                            if ((bufferLength == 0) || (address < hexStartSegmentAddress))
                            {
                                hexStartSegmentAddress = address;
                            }
                            bufferLength = Math.Max(bufferLength, address + record[0]);
                            break;
                        case 0x01:
                            return (true);
                        case 0x02:
                            upperAddress = ((record[4] << 8) + record[5]) << 4;
                            break;
                        case 0x04:
                            upperAddress = ((record[4] << 8) + record[5]) << 16;
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // Not a hex digit, or an address past the buffer.
                return (false);
            }
            return (true);
        }
    }
}
