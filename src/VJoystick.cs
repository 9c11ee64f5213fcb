using System;
using vJoyInterfaceWrap;

namespace NunchuckVJoy
{
    public class VJoystick
    {
        long _maxAxisXValue;
        long _maxAxisYValue;
        int _numButtons;
        uint _vJoyId;
        vJoy _vJoy;

        public VJoystick(uint vJoyId)
        {
            _vJoyId = vJoyId;
        }

        /// <summary>
        /// Returns false if already started or if the driver or device is unusable. On failure
        /// _vJoy stays non-null, so a second Start call also returns false.
        /// </summary>
        public bool Start()
        {
            if (_vJoy != null)
                return false;

            // Create one joystick object and a position structure.
            _vJoy = new vJoy();

            // Get the driver attributes (Vendor ID, Product ID, Version Number)
            if (!_vJoy.vJoyEnabled())
            {
                Console.WriteLine("No vJoy driver was found. Please reinstall vJoy v2.1.8 (or higher).");
                return false;
            }

            Console.WriteLine("Found vJoy driver: {0} {1} by {2}",
                _vJoy.GetvJoyProductString(),
                _vJoy.GetvJoySerialNumberString(),
                _vJoy.GetvJoyManufacturerString());

            VjdStat status = _vJoy.GetVJDStatus(_vJoyId);
            switch (status)
            {
                case VjdStat.VJD_STAT_OWN: break; // Already have control of this device
                case VjdStat.VJD_STAT_FREE: break; // Device is available
                case VjdStat.VJD_STAT_BUSY:
                    Console.WriteLine("vJoy failed: Device {0} already in use", _vJoyId);
                    return false;
                case VjdStat.VJD_STAT_MISS:
                    Console.WriteLine("vJoy failed: Device {0} isn't available/enabled", _vJoyId);
                    return false;
                default:
                    Console.WriteLine("vJoy failed: Device {0} caused unknown error", _vJoyId);
                    return false;
            }

            // Acquire the target
            if (!_vJoy.AcquireVJD(_vJoyId))
            {
                Console.WriteLine("vJoy failed: Device {0} caused unknown error", _vJoyId);
                return false;
            }

            // Start with reset values
            _vJoy.ResetVJD(_vJoyId);

            // Get maximum X value for mapping our char values to vJoy's range
            _maxAxisXValue = 0;
            if (_vJoy.GetVJDAxisExist(_vJoyId, HID_USAGES.HID_USAGE_X))
            {
                _vJoy.GetVJDAxisMax(_vJoyId, HID_USAGES.HID_USAGE_X, ref _maxAxisXValue);
            }

            // Get maximum Y value for mapping our char values to vJoy's range
            _maxAxisYValue = 0;
            if (_vJoy.GetVJDAxisExist(_vJoyId, HID_USAGES.HID_USAGE_Y))
            {
                _vJoy.GetVJDAxisMax(_vJoyId, HID_USAGES.HID_USAGE_Y, ref _maxAxisYValue);
            }

            // Number of buttons
            _numButtons = _vJoy.GetVJDButtonNumber(_vJoyId);

            // Set all axis to their mid-values
            foreach (var value in (HID_USAGES[])Enum.GetValues(typeof(HID_USAGES)))
            {
                if (_vJoy.GetVJDAxisExist(_vJoyId, value))
                {
                    long maxValue = 0;
                    _vJoy.GetVJDAxisMax(_vJoyId, value, ref maxValue);
                    // Centres every existing axis, including ones Update never touches, so unused
                    // axes rest at mid-range rather than 0.
                    _vJoy.SetAxis((int)maxValue / 2, _vJoyId, value);
                }
            }

            // Zero out discrete POV hats
            int numDiscHats = _vJoy.GetVJDDiscPovNumber(_vJoyId);
            // POV hat and button indices in vJoy start at 1, so the loops run from 1 through the
            // count inclusive.
            for (int i = 1; i <= numDiscHats; ++i)
                _vJoy.SetDiscPov(0, _vJoyId, (uint)i);

            // Zero out continuous POV hats
            int numContHats = _vJoy.GetVJDContPovNumber(_vJoyId);
            for (int i = 1; i <= numContHats; ++i)
                _vJoy.SetContPov(0, _vJoyId, (uint)i);

            // All buttons to off
            for (int i = 1; i <= _numButtons; ++i)
            {
                _vJoy.SetBtn(false, _vJoyId, (uint)i);
            }

            Console.WriteLine("Connected to vJoy device {0}", _vJoyId);
            return true;
        }

        public void Update(float axisX, float axisY, bool button0, bool button1)
        {
            TrySetAxis(axisX, HID_USAGES.HID_USAGE_X, _maxAxisXValue);
            TrySetAxis(axisY, HID_USAGES.HID_USAGE_Y, _maxAxisYValue);

            TrySetButton(1, button0);
            TrySetButton(2, button1);
        }

        void TrySetAxis(float normalized, HID_USAGES usage, long max)
        {
            // Y is negated before mapping so that pushing the stick up raises the vJoy Y axis.
            if (usage == HID_USAGES.HID_USAGE_Y)
            {
                normalized = -normalized;   // Let up on nunchuck stick be up axis value on vjoystick
            }

            // Convert [-1..1]
            if (_vJoy != null && max > 0)
            {
                float normalizedPositive = 0.5f * normalized + 0.5f;
                // Example with max 32767: normalized 0.0 gives 16383 and +1.0 gives 32767. The
                // clamp keeps out-of-range inputs within 0..max.
                int axisValue = Math.Max(0, Math.Min((int)max, (int)(max * normalizedPositive)));
                _vJoy.SetAxis(axisValue, _vJoyId, usage);
            }
        }

        void TrySetButton(uint index, bool pressed)
        {
            // vJoy buttons are 1-based, so index 1 is the first button. Buttons beyond the
            // device's configured count are ignored.
            if (_vJoy != null && index <= _numButtons)
            {
                _vJoy.SetBtn(pressed, _vJoyId, index);
            }
        }

        public void Stop()
        {
            // Gives the device back to the driver and drops the reference. After this, Update
            // writes nothing because of the null checks.
            if (_vJoy != null)
                _vJoy.RelinquishVJD(_vJoyId);
            _vJoy = null;
        }
    }
}
