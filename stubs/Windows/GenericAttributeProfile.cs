// Stand-in for the GATT side of the board (a device), for mxble on Linux: the Nordic UART service with
// its RX and TX characteristics, where the board sends back every write to RX as a TX notification.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }

    public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services) { Services = services; }
        /// <summary>
        /// Fixed at Success here, even when no service matches. On Windows it can also report
        /// Unreachable and other failures.
        /// </summary>
        public GattCommunicationStatus Status { get { return GattCommunicationStatus.Success; } }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics) { Characteristics = characteristics; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value) { CharacteristicValue = value; }
        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattDeviceService
    {
        private static readonly Guid Rx = new Guid("6E400002-B5A3-F393-E0A9-E50E24DCCA9E");
        private static readonly Guid Tx = new Guid("6E400003-B5A3-F393-E0A9-E50E24DCCA9E");
        private readonly GattCharacteristic tx = new GattCharacteristic(null);
        private readonly GattCharacteristic rx;

        internal GattDeviceService() { rx = new GattCharacteristic(tx); }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
        {
            var list = new List<GattCharacteristic>();
            if (characteristicUuid == Rx) list.Add(rx);
            if (characteristicUuid == Tx) list.Add(tx);
            return AsyncOperation<GattCharacteristicsResult>.Done(new GattCharacteristicsResult(list));
        }
    }

    public sealed class GattCharacteristic
    {
        private readonly GattCharacteristic echoTo;
        private volatile bool notifying;
        private Task pending = Task.CompletedTask;

        /// <summary>echoTo: the characteristic that notifies what is written here (TX for RX).</summary>
        internal GattCharacteristic(GattCharacteristic echoTo) { this.echoTo = echoTo; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            // Only Notify turns the echo on here, and Indicate counts as None. On Windows,
            // indications raise ValueChanged as well.
            notifying = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return AsyncOperation<GattCommunicationStatus>.Done(GattCommunicationStatus.Success);
        }

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            if (echoTo != null) echoTo.Notify(value);
            return AsyncOperation<GattCommunicationStatus>.Done(GattCommunicationStatus.Success);
        }

        /// <summary>Raises ValueChanged from another thread, in the order of the writes.</summary>
        private void Notify(IBuffer value)
        {
            if (!notifying) return;
            lock (this) pending = pending.ContinueWith(delegate(Task t) { ValueChanged?.Invoke(this, new GattValueChangedEventArgs(value)); });
        }
    }

    public sealed class GattSession
    {
        public static IAsyncOperation<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId)
        {
            return AsyncOperation<GattSession>.Done(new GattSession());
        }

        public bool MaintainConnection { get; set; }

        /// <summary>
        /// Fixed at 23, the Bluetooth LE default. Windows reports the size agreed with the device,
        /// which can be larger.
        /// </summary>
        public ushort MaxPduSize { get { return 23; } }
    }
}
