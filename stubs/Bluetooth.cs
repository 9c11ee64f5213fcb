// Stand-in for the Windows Bluetooth LE API (Windows.Devices.Bluetooth..., Windows.Storage.Streams),
// which exists only on Windows. Only the members NunchuckVJoy calls are here. A simulated radio,
// fed by lines on standard input (see README), carries advertisements, notifications and
// dropped links to the program's own code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected
    }

    /// <summary>
    /// The simulated radio. Takes the lines `adv ADDRESS NAME`, `send ADDRESS HEXBYTES` and
    /// `drop ADDRESS` (address in hex) from standard input once a watcher has started.
    /// </summary>
    public static class SimulatedRadio
    {
        static readonly object _lock = new object();
        static readonly Dictionary<ulong, string> _names = new Dictionary<ulong, string>();
        static readonly List<BluetoothLEAdvertisementWatcher> _watchers = new List<BluetoothLEAdvertisementWatcher>();
        static readonly List<BluetoothLEDevice> _devices = new List<BluetoothLEDevice>();
        static Thread _reader;

        public static void Handle(string line)
        {
            string[] parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            ulong address;
            byte[] bytes = null;
            try
            {
                address = Convert.ToUInt64(parts[1], 16);
                if (parts[0] == "send")
                    bytes = Convert.FromHexString(parts[2]);
            }
            catch (Exception)
            {
                Console.Error.WriteLine("radio: cannot read '{0}'", line);
                return;
            }

            lock (_lock)
            {
                var devices = _devices.Where(d => d.BluetoothAddress == address).ToList();
                switch (parts[0])
                {
                    case "adv":
                        _names[address] = parts.Length > 2 ? parts[2] : "";
                        foreach (var watcher in _watchers.ToList())
                            watcher.Raise(address);
                        break;
                    case "send":
                        foreach (var device in devices)
                            device.GattServices[0].Characteristic.Notify(bytes);
                        break;
                    case "drop":
                        foreach (var device in devices)
                            device.Drop();
                        break;
                    default:
                        Console.Error.WriteLine("radio: cannot read '{0}'", line);
                        break;
                }
            }
        }

        internal static void Listen(BluetoothLEAdvertisementWatcher watcher, bool listening)
        {
            lock (_lock)
            {
                _watchers.Remove(watcher);
                if (listening)
                    _watchers.Add(watcher);

                if (listening && _reader == null)
                {
                    _reader = new Thread(ReadInput) { IsBackground = true };
                    _reader.Start();
                }
            }
        }

        internal static BluetoothLEDevice Open(ulong address)
        {
            lock (_lock)
            {
                if (!_names.ContainsKey(address))
                    return null;

                var device = new BluetoothLEDevice(address, _names[address]);
                _devices.Add(device);
                return device;
            }
        }

        internal static void Close(BluetoothLEDevice device)
        {
            lock (_lock)
            {
                _devices.Remove(device);
            }
        }

        static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
                Handle(line);
        }
    }

    public class BluetoothLEDevice : IDisposable
    {
        internal BluetoothLEDevice(ulong address, string name)
        {
            BluetoothAddress = address;
            Name = name;
            ConnectionStatus = BluetoothConnectionStatus.Connected;
            GattServices = new[] { new GattDeviceService() };
        }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public ulong BluetoothAddress { get; }
        public string Name { get; }
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }
        public IReadOnlyList<GattDeviceService> GattServices { get; }

        /// <summary>
        /// Returns a device only for an address that has advertised, else null.
        /// </summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            // Returns a Task, where Windows returns an IAsyncOperation.
            return Task.FromResult(SimulatedRadio.Open(bluetoothAddress));
        }

        public void Dispose()
        {
            SimulatedRadio.Close(this);
        }

        internal void Drop()
        {
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            ConnectionStatusChanged?.Invoke(this, null);
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
    }

    public class BluetoothLEAdvertisementWatcher
    {
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            SimulatedRadio.Listen(this, true);
        }

        public void Stop()
        {
            // Unlike Windows, whose watcher raises a Stopped event when stopped, this stub has no
            // such event.
            SimulatedRadio.Listen(this, false);
        }

        internal void Raise(ulong address)
        {
            Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = address });
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        Notify = 0x10
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify
    }

    public enum GattCommunicationStatus
    {
        Success
    }

    /// <summary>
    /// One service per device, holding one notify characteristic with the short id 0xffe1.
    /// </summary>
    public class GattDeviceService : IDisposable
    {
        internal readonly GattCharacteristic Characteristic = new GattCharacteristic(ConvertShortIdToUuid(0xffe1));

        /// <summary>
        /// The Bluetooth base UUID 0000xxxx-0000-1000-8000-00805f9b34fb with the short id in it.
        /// </summary>
        public static Guid ConvertShortIdToUuid(ushort shortId)
        {
            return new Guid(shortId, 0x0000, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5f, 0x9b, 0x34, 0xfb);
        }

        public IReadOnlyList<GattCharacteristic> GetCharacteristics(Guid characteristicUuid)
        {
            return Characteristic.Uuid == characteristicUuid ? new[] { Characteristic } : new GattCharacteristic[0];
        }

        public void Dispose()
        {
            // Only turns notifications off, whereas disposing a Windows service closes its GATT
            // session.
            Characteristic.Notifying = false;
        }
    }

    public class GattCharacteristic
    {
        internal GattCharacteristic(Guid uuid)
        {
            Uuid = uuid;
        }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        internal Guid Uuid { get; }
        internal bool Notifying { get; set; }
        public GattCharacteristicProperties CharacteristicProperties
        {
            get { return GattCharacteristicProperties.Notify; }
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            // Always reports Success without contacting a device, whereas Windows returns the
            // device's result, which can be Unreachable, ProtocolError or AccessDenied.
            Notifying = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        internal void Notify(byte[] bytes)
        {
            if (Notifying)
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = new ByteBuffer(bytes) });
        }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length
        {
            get { return (uint)Bytes.Length; }
        }
    }

    public class DataReader
    {
        readonly byte[] _bytes;
        int _position;

        DataReader(byte[] bytes)
        {
            _bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            // Only buffers made by this stub can be read; any other IBuffer throws
            // InvalidCastException, unlike Windows, which reads the buffers its API hands out.
            return new DataReader(((ByteBuffer)buffer).Bytes);
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(_bytes, _position, value, 0, value.Length);
            _position += value.Length;
        }
    }
}
