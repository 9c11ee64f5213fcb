/*
 * Wires virtual joystick 1, the translator and the Bluetooth connection, so each notification
 * becomes a joystick update. Main starts the joystick before Bluetooth scanning and returns early
 * if the joystick cannot start. It then blocks on a semaphore until Ctrl+C releases it, and stops
 * both.
 */
using System;
using System.Threading;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace NunchuckVJoy
{
    #region Entry Point
    class Program
    {
        static SemaphoreSlim _exitSignal;
        BluetoothConnection _bluetoothConnection;
        BluetoothTranslator _bluetoothTranslator;
        VJoystick _vJoystick;

        public Program()
        {
            _vJoystick = new VJoystick(1);
            _bluetoothTranslator = new BluetoothTranslator(_vJoystick);
            // Only devices whose names start with this prefix are examined, and the UUID is built
            // from a 16-bit short id.
            _bluetoothConnection = new BluetoothConnection("GD3C@RP-", GattDeviceService.ConvertShortIdToUuid(0xffe1));
            _bluetoothConnection.OnConnect += (name) => { Console.WriteLine("Connected to bluetooth device {0}", name); };
            _bluetoothConnection.OnDisconnect += () => { Console.WriteLine("Disconnected"); };
            _bluetoothConnection.OnMessage += _bluetoothTranslator.OnMessage;
        }

        bool Start()
        {
            if (!_vJoystick.Start())
                return false;

            // Start looking for bluetooth device
            _bluetoothConnection.Start();

            return true;
        }

        /// <summary>
        /// Bluetooth is stopped first so no further notifications drive the joystick after it is
        /// released.
        /// </summary>
        void Stop()
        {
            _bluetoothConnection.Stop();
            _bluetoothConnection = null;

            _vJoystick.Stop();
            _vJoystick = null;
        }

        public static void Main(string[] args)
        {
            // With an initial count of 0 and a maximum of 1, Wait blocks until the first Release.
            _exitSignal = new SemaphoreSlim(0, 1);
            // Ctrl+C releases the main thread instead of killing the process, so Stop runs.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; _exitSignal.Release(); };

            Program application = new Program();
            if (!application.Start())
                return;

            _exitSignal.Wait();

            application.Stop();
        }
    }
    #endregion
}
