namespace NunchuckVJoy
{
    public class BluetoothTranslator
    {
        VJoystick _vJoystick;
        public BluetoothTranslator(VJoystick vJoystick)
        {
            _vJoystick = vJoystick;
        }

        /// <summary>
        /// Packets of any other length, with a high bit set in the first three bytes, or with a
        /// checksum mismatch are dropped silently, so the joystick keeps its previous state.
        /// </summary>
        public void OnMessage(byte[] buffer)
        {
            // x = 0-127, y = 0-127, buttons = 0-3, CRC8
            if (buffer.Length == 4 &&
                ((buffer[0] | buffer[1] | buffer[2]) & 0x80) == 0 &&
                (CRC8.Calculate(0xaa, buffer, 3) | 0x80) == buffer[3])
            {
                // NOTE: Values are 0-127. 127 is treated as 128 so the top of the range reaches +1.0
                float axisX = -1.0f + 2.0f * ((buffer[0] + (buffer[0] == 127 ? 1 : 0)) / 128.0f); // 0 to 127  -> -1.0 to +1.0
                // Same mapping as X: 0 gives -1.0, 64 gives 0.0, and 127 is bumped to 128 so it
                // gives exactly +1.0 instead of 0.984.
                float axisY = -1.0f + 2.0f * ((buffer[1] + (buffer[1] == 127 ? 1 : 0)) / 128.0f); // 0 to 127  -> -1.0 to +1.0
                bool button0 = (buffer[2] & 0x1) != 0;
                bool button1 = (buffer[2] & 0x2) != 0;

                _vJoystick.Update(axisX, axisY, button0, button1);
            }
        }
    }
}
