/*
 * Builds a 256-entry lookup table for the reflected CRC-32 polynomial once in the constructor.
 * GetCRC then uses that table to fold a buffer into a running checksum one byte at a time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace MapSnapGPS2
{
    // Implementation of http://www.libpng.org/pub/png/spec/1.2/PNG-CRCAppendix.html#CRC-Aas-c-code
    class CRCGenerator
    {
        private uint[] table;

        public CRCGenerator()
        {
            uint c;
            table = new uint[256];
            for (uint n = 0; n < table.Length; n++)
            {
                c = n;
                // Eight right shifts process every bit of n, so each entry holds the remainder for
                // that one byte value.
                for (int k = 8; k > 0; k--)
                {
                    if ((c & 1) == 1)    /* if odd, */
                    {
                        c = 0xedb88320 ^ (c >> 1);    /* XOR with the reverse CRC */
                    }
                    else
                    {
                        c = c >> 1;  /* else shift one place right */
                    }
                }
                table[n] = c;
            }
        }

        public uint GetCRC(byte[] buffer, uint crc)
        {
            for (int n = 0; n < buffer.Length; n++)
            {
                // The register is neither preset nor inverted here, so passing the returned value
                // back in continues one checksum across several buffers.
                crc = table[(crc ^ buffer[n]) & 0xff] ^ (crc >> 8);
            }
            return crc;
        }
    }
}
