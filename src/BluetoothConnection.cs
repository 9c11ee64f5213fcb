/*
 * Watches Bluetooth LE advertisements and, for each address not already being examined, opens the
 * device, checks that its name starts with the given prefix, and looks through its GATT services
 * for characteristics with the given UUID that can notify. The first characteristic whose
 * notification subscription succeeds makes that device the held Device, fires OnConnect and stops
 * the watcher. Each notified value is then copied into a byte array and passed to OnMessage. When
 * the held device reports a disconnect, Stop releases it and the watcher is restarted so the
 * search begins again. Start must be called before any advertisement is handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace NunchuckVJoy
{
    public class BluetoothConnection
    {
        BluetoothLEAdvertisementWatcher _advertisementWatcher;
        /// <summary>
        /// Addresses currently being opened, or held as Device; every access locks the list itself
        /// because advertisement callbacks and async continuations can overlap.
        /// </summary>
        IList<ulong> _addressesBeingInspected;
        string _nameStartsWith;
        /// <summary>
        /// Used as the UUID filter passed to GetCharacteristics, so it selects characteristics
        /// within each service.
        /// </summary>
        Guid _serviceGuid;

        public event Action<string> OnConnect;
        public event Action OnDisconnect;
        public event Action<byte[]> OnMessage;

        /// <summary>
        /// True from Start until a subscription succeeds; it keeps Start from starting the watcher
        /// twice.
        /// </summary>
        public bool IsInspecting { get; private set; }
        public BluetoothLEDevice Device { get; private set; }

        public BluetoothConnection(string nameStartsWith, Guid serviceGuid)
        {
            _advertisementWatcher = new BluetoothLEAdvertisementWatcher();
            _addressesBeingInspected = new List<ulong>();
            _nameStartsWith = nameStartsWith;
            _serviceGuid = serviceGuid;
            _advertisementWatcher.Received += InspectDevice;
        }

        ~BluetoothConnection()
        {
            Stop();
        }

        public void Start()
        {
            if (!IsInspecting)
            {
                _advertisementWatcher.Start();
                IsInspecting = true;
                // NOTE: Inspecting will begin the next time a bluetooth device is discovered.
            }
        }

        /// <summary>
        /// OnDisconnect is raised before disposal, so handlers run while Device is still set. The
        /// address is removed afterwards so a later advertisement from the same device is inspected
        /// again.
        /// </summary>
        public void Stop()
        {
            if (Device != null)
            {
                if (OnDisconnect != null)
                    OnDisconnect();

                // Read before Dispose because Device is cleared next.
                ulong btAddress = Device.BluetoothAddress;

                foreach (var service in Device.GattServices)
                {
                    service.Dispose();
                }
                Device.Dispose();
                Device = null;

                lock (_addressesBeingInspected)
                {
                    _addressesBeingInspected.Remove(btAddress);
                }
            }

            if (IsInspecting)
            {
                _advertisementWatcher.Stop();
            }
        }

        /// <summary>
        /// Copies the notified buffer into an array of the exact length, so a 4-byte notification
        /// reaches OnMessage as a 4-byte array.
        /// </summary>
        void ReceivedData(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] buffer = new byte[args.CharacteristicValue.Length];
            var dataReader = DataReader.FromBuffer(args.CharacteristicValue);
            dataReader.ReadBytes(buffer);
            if (OnMessage != null)
                OnMessage(buffer);
        }

        /// <summary>
        /// Acts only while a device is held and reports Disconnected; Stop clears Device and stops
        /// the watcher, which is then restarted so the next matching advertisement can reconnect.
        /// </summary>
        void ConnectionChanged(BluetoothLEDevice device, object sender)
        {
            if (Device != null &&
                device.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                Stop();
                _advertisementWatcher.Start();
                IsInspecting = true;
            }
        }

        /// <summary>
        /// The check-and-add under one lock means a second advertisement from an address still
        /// being awaited is skipped rather than opened twice.
        /// </summary>
        async void InspectDevice(BluetoothLEAdvertisementWatcher watcher, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            bool isInInspectionList = false;
            lock (_addressesBeingInspected)
            {
                if (!_addressesBeingInspected.Contains(args.BluetoothAddress))
                {
                    _addressesBeingInspected.Add(args.BluetoothAddress);
                }
                else
                {
                    isInInspectionList = true;
                }
            }

            if (Device == null && !isInInspectionList)
            {
                var device = await BluetoothLEDevice.FromBluetoothAddressAsync(args.BluetoothAddress);

                // Devices that don't match the prefix are disposed in the else branch.
                if (device != null && device.Name.StartsWith(_nameStartsWith))
                {
                    var services = device.GattServices;
                    if (services != null)
                    {
                        foreach (var service in services)
                        {
                            foreach (var characteristic in service.GetCharacteristics(_serviceGuid))
                            {
                                if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                                {
                                    // Writing Notify to the client configuration descriptor asks
                                    // the device to start sending value changes.
                                    var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                                        GattClientCharacteristicConfigurationDescriptorValue.Notify);

                                    if (status == GattCommunicationStatus.Success)
                                    {
                                        device.ConnectionStatusChanged += ConnectionChanged;
                                        characteristic.ValueChanged += ReceivedData;

                                        if (OnConnect != null)
                                            OnConnect(device.Name);

                                        // Returning here leaves the address in the list, so it
                                        // stays marked until Stop removes it.
                                        Device = device;
                                        IsInspecting = false;
                                        _advertisementWatcher.Stop();
                                        return;
                                    }
                                }
                            }
                        }

                        // Reached only when no characteristic was subscribed, so every service and
                        // the device are released.
                        foreach (var service in services)
                        {
                            service.Dispose();
                        }
                    }

                    device.Dispose();
                    services = null;
                }
                else if (device != null)
                    device.Dispose();

                // Removing the address lets a later advertisement from it be tried again.
                lock (_addressesBeingInspected)
                {
                    _addressesBeingInspected.Remove(args.BluetoothAddress);
                }

                device = null;
            }
        }
    }
}
