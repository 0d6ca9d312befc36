/*
 * Computes CRC-32 checksums, used to name report files after their content and to check those
 * names when reports are replayed. The constructor builds a 256-entry lookup table once per
 * instance. Each getCRC32 overload starts from all ones, feeds every byte through CalcCrc32, and
 * complements the result.
 */
using System;

namespace HPSFReport.Report_Cache
{
    class CRC32Util
    {
        protected UInt32[] tableCRC32_;

        public CRC32Util()
        {
            tableCRC32_ = new UInt32[256];
            UInt32 crc;
            // The reflected form of the standard CRC-32 polynomial, so bits are processed least
            // significant first.
            UInt32 polynomial = 0xedb88320;
            for (int i = 0; i < 256; i++)
            {
                crc = (UInt32)i;
                // Eight shift steps per table entry give the effect of one whole input byte.
                for (int j = 8; j > 0; j--)
                {
                    if ((crc & 1) == 1)
                    {
                        crc = (crc >> 1) ^ polynomial;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
                tableCRC32_[i] = crc;
            }
        }

        public Int64 getCRC32(System.IO.BufferedStream _obj_buff_stream)
        {
            int byteBuff = 0;
            UInt32 crc32 = 0xFFFFFFFF;
            while ((byteBuff = _obj_buff_stream.ReadByte()) != -1)
            {
                this.CalcCrc32((byte)byteBuff, ref crc32);
            }
            crc32 = ~crc32;
            // The unsigned value is widened to Int64, so results run from 0 to 4294967295 and
            // never print with a minus sign.
            return (Int64)crc32;
        }

        public Int64 getCRC32(string _str_buff)
        {
            UInt32 crc32 = 0xFFFFFFFF;
            for (Int32 j = 0; j < _str_buff.Length; j++)
            {
                char c = _str_buff[j];
                // The cast keeps only the low 8 bits of each char, so an ASCII URL gives the same
                // CRC as its bytes, while chars above 255 are folded.
                this.CalcCrc32((byte)c, ref crc32);
            }
            crc32 = ~crc32;
            return (Int64)crc32;
        }

        /// <summary>
        /// Get the CRC32 value of a byte array
        /// </summary>
        public Int64 getCRC32(byte[] _buffer)
        {
            UInt32 crc32 = 0xFFFFFFFF;
            for (Int32 j = 0; j < _buffer.Length; j++)
            {
                this.CalcCrc32(_buffer[j], ref crc32);
            }
            crc32 = ~crc32;
            return (Int64)crc32;
        }


        private void CalcCrc32(byte _byte_buff, ref UInt32 _crc32_value)
        {
            // & binds tighter than ^, so the table index is the byte XOR the low byte of the
            // running CRC, always 0 to 255.
            _crc32_value = (_crc32_value >> 8) ^ tableCRC32_[_byte_buff ^ _crc32_value & 0xFF];
        }
    }
}
