/*
 * Computes an MSB-first 8-bit CRC with polynomial 0x07 over the first count bytes, starting from a
 * caller-chosen value, with no final XOR.
 */
namespace NunchuckVJoy
{
    static class CRC8
    {
        public static byte Calculate(byte prefix, byte[] buffer, int count)
        {
            byte crc = prefix;
            byte polynomial = 0x07; // CCITT polynomial
            for (int i = 0; i < count; ++i)
            {
                crc = UpdatePoly(polynomial, crc, buffer[i]);
            }

            return crc;
        }

        static byte UpdatePoly(byte polynomial, byte crc, byte data)
        {
            crc ^= data;
            // Each of the 8 steps shifts left and XORs the polynomial when the top bit was set
            // before the shift.
            for (byte i = 0; i < 8; ++i)
            {
                if ((crc & 0x80) != 0)
                {
                    crc <<= 1;
                    crc ^= polynomial;
                }
                else
                {
                    crc <<= 1;
                }
            }

            return crc;
        }
    }
}
