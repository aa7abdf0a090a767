// Stand-in for the Bluetooth radio and the board (a device), for mxble on Linux. The radio hears the
// advertisers listed in STUB_BLE_DEVICES ("address|name|rssi|services" entries separated by ';', where
// "nus" in services offers the Nordic UART service); the board echoes every write to RX through TX.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached, Uncached }

    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public sealed class BluetoothDeviceId
    {
        internal readonly BluetoothLEDevice Device;
        internal BluetoothDeviceId(BluetoothLEDevice device) { Device = device; }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        internal static readonly Guid NusService = new Guid("6E400001-B5A3-F393-E0A9-E50E24DCCA9E");
        internal readonly ulong Address;
        internal readonly string Name;
        internal readonly short Rssi;
        internal readonly bool Nus;

        private BluetoothLEDevice(ulong address, string name, short rssi, bool nus)
        {
            Address = address; Name = name; Rssi = rssi; Nus = nus;
        }

        /// <summary>The advertisers named by STUB_BLE_DEVICES; none when it is unset or empty.</summary>
        internal static List<BluetoothLEDevice> Heard()
        {
            var list = new List<BluetoothLEDevice>();
            string all = Environment.GetEnvironmentVariable("STUB_BLE_DEVICES") ?? "";
            foreach (string entry in all.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] f = entry.Split('|');
                ulong address = ulong.Parse(f[0].Replace(":", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                short rssi = f.Length > 2 && f[2].Length > 0 ? short.Parse(f[2], CultureInfo.InvariantCulture) : (short)0;
                bool nus = f.Length > 3 && f[3].Contains("nus", StringComparison.OrdinalIgnoreCase);
                list.Add(new BluetoothLEDevice(address, f.Length > 1 ? f[1] : "", rssi, nus));
            }
            return list;
        }

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return AsyncOperation<BluetoothLEDevice>.Done(Heard().Find(d => d.Address == bluetoothAddress));
        }

        public BluetoothDeviceId BluetoothDeviceId { get { return new BluetoothDeviceId(this); } }

        /// <summary>The board stays in reach, so the link never drops.</summary>
        public BluetoothConnectionStatus ConnectionStatus { get { return BluetoothConnectionStatus.Connected; } }

        /// <summary>
        /// Handlers are dropped and never called here. On Windows this event fires whenever the
        /// link to the device connects or drops.
        /// </summary>
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged { add { } remove { } }

        /// <summary>
        /// cacheMode is ignored in this stub. On Windows, Uncached makes the services be read from
        /// the device instead of from the system's cache.
        /// </summary>
        public IAsyncOperation<GenericAttributeProfile.GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            var services = new List<GenericAttributeProfile.GattDeviceService>();
            if (Nus && serviceUuid == NusService) services.Add(new GenericAttributeProfile.GattDeviceService());
            return AsyncOperation<GenericAttributeProfile.GattDeviceServicesResult>.Done(new GenericAttributeProfile.GattDeviceServicesResult(services));
        }

        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive, Active }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; }
        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public short RawSignalStrengthInDBm { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement();
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        private volatile bool started;

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        /// <summary>Raises Received once for each advertiser, from another thread.</summary>
        public void Start()
        {
            started = true;
            // Each advertiser is reported once, the scan then ends by itself, and ScanningMode is
            // ignored. The Windows watcher keeps reporting advertisements until Stop is called.
            Task.Run(delegate()
            {
                foreach (BluetoothLEDevice d in BluetoothLEDevice.Heard())
                {
                    if (!started) return;
                    var e = new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = d.Address, RawSignalStrengthInDBm = d.Rssi };
                    e.Advertisement.LocalName = d.Name;
                    if (d.Nus) e.Advertisement.ServiceUuids.Add(BluetoothLEDevice.NusService);
                    Received?.Invoke(this, e);
                }
            });
        }

        public void Stop() { started = false; }
    }
}
