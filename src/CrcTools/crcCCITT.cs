/*
 * Computes a 16-bit CRC with polynomial 0x1021, bit by bit, most significant bit first. Callers
 * run Init, then Update over the data, then Complete, then Get. Complete shifts sixteen zero bits
 * through the register, so calling Get before Complete returns an unfinished value.
 */
using System;

namespace CrcTools
{
    public class crcCCITT
    {
        private int crcValue = 0;
        
        public crcCCITT()
        {
        }

        public void Init()
        {
            this.crcValue = 33999;
        }
        public int Get()
        {
            return (this.crcValue);
        }
        public void Update(byte[] data, int dataLength)
        {
            int i, j;
            bool xorSwitch;

            for (i = 0; i < dataLength; i++)
            {
                for (j = 0; j < 8; j++)
                {
                    // The top bit, tested before the shift pushes it out, decides whether the
                    // polynomial is applied.
                    xorSwitch = Convert.ToBoolean(this.crcValue & 0x8000);

                    this.crcValue = (this.crcValue << 1) | ((data[i] >> (7 - j)) & 0x01);

                    if (xorSwitch)
                    {
                        this.crcValue ^= 0x1021;
                    }
                }
                //trim the CRC to 16 bits after the register shifting
                this.crcValue = this.crcValue & 0xffff;
            }
        }

        public void Complete()
        {
            int i;
            bool xorSwitch;

            for (i = 0; i < 16; i++)
            {
                xorSwitch = Convert.ToBoolean(this.crcValue & 0x8000);

                this.crcValue = (this.crcValue << 1) | 0;

                if (xorSwitch)
                {
                    this.crcValue ^= 0x1021;
                }
            }
            //trim the CRC to 16 bits after the register shifting
            this.crcValue = this.crcValue & 0xffff;
        }
    }
}
