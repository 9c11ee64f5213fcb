// Stand-in for the vJoy driver's wrapper (vJoyInterfaceWrap), which needs the Windows driver.
// Only the members NunchuckVJoy calls are here. Each id is one virtual device with axes X and Y
// (max 32767), two buttons and one discrete and one continuous POV hat. The environment variable
// VJOY_STUB sets the driver's state: unset, the driver is present and the device free; "disabled",
// "busy" and "missing" make the driver absent, the device in use or not configured. Every write
// prints one line to standard error.
using System;
using System.Collections.Generic;

namespace vJoyInterfaceWrap
{
    public enum VjdStat
    {
        VJD_STAT_OWN,
        VJD_STAT_FREE,
        VJD_STAT_BUSY,
        VJD_STAT_MISS
    }

    public enum HID_USAGES
    {
        HID_USAGE_X = 0x30,
        HID_USAGE_Y = 0x31
    }

    public class vJoy
    {
        static readonly HashSet<uint> _owned = new HashSet<uint>();

        static string State
        {
            get { return Environment.GetEnvironmentVariable("VJOY_STUB"); }
        }

        public bool vJoyEnabled()
        {
            return State != "disabled";
        }

        public string GetvJoyProductString()
        {
            return "vJoy stand-in";
        }

        public string GetvJoySerialNumberString()
        {
            return "2.1.8";
        }

        public string GetvJoyManufacturerString()
        {
            return "stubs/";
        }

        public VjdStat GetVJDStatus(uint rID)
        {
            switch (State)
            {
                case "busy": return VjdStat.VJD_STAT_BUSY;
                case "missing": return VjdStat.VJD_STAT_MISS;
            }

            lock (_owned)
            {
                return _owned.Contains(rID) ? VjdStat.VJD_STAT_OWN : VjdStat.VJD_STAT_FREE;
            }
        }

        public bool AcquireVJD(uint rID)
        {
            VjdStat status = GetVJDStatus(rID);
            if (status != VjdStat.VJD_STAT_FREE && status != VjdStat.VJD_STAT_OWN)
                return false;

            lock (_owned)
            {
                _owned.Add(rID);
            }
            return true;
        }

        public void RelinquishVJD(uint rID)
        {
            lock (_owned)
            {
                _owned.Remove(rID);
            }
        }

        public bool ResetVJD(uint rID)
        {
            return Write(rID, "reset");
        }

        public bool GetVJDAxisExist(uint rID, HID_USAGES axis)
        {
            return axis == HID_USAGES.HID_USAGE_X || axis == HID_USAGES.HID_USAGE_Y;
        }

        public bool GetVJDAxisMax(uint rID, HID_USAGES axis, ref long max)
        {
            if (!GetVJDAxisExist(rID, axis))
                return false;

            max = 32767;
            return true;
        }

        public int GetVJDButtonNumber(uint rID)
        {
            return 2;
        }

        public int GetVJDDiscPovNumber(uint rID)
        {
            return 1;
        }

        public int GetVJDContPovNumber(uint rID)
        {
            return 1;
        }

        public bool SetAxis(int value, uint rID, HID_USAGES axis)
        {
            return GetVJDAxisExist(rID, axis) && Write(rID, axis + " = " + value);
        }

        public bool SetBtn(bool value, uint rID, uint nBtn)
        {
            return nBtn >= 1 && nBtn <= GetVJDButtonNumber(rID) && Write(rID, "button " + nBtn + " = " + value);
        }

        public bool SetDiscPov(int value, uint rID, uint nPov)
        {
            return nPov >= 1 && nPov <= GetVJDDiscPovNumber(rID) && Write(rID, "discrete POV " + nPov + " = " + value);
        }

        public bool SetContPov(int value, uint rID, uint nPov)
        {
            return nPov >= 1 && nPov <= GetVJDContPovNumber(rID) && Write(rID, "continuous POV " + nPov + " = " + value);
        }

        /// <summary>
        /// Only an acquired device takes writes.
        /// </summary>
        static bool Write(uint rID, string change)
        {
            lock (_owned)
            {
                if (!_owned.Contains(rID))
                    return false;
            }

            Console.Error.WriteLine("vJoy {0}: {1}", rID, change);
            return true;
        }
    }
}
