// Stand-in for the WinRT Windows.Devices.Bluetooth.Advertisement API, which exists only on Windows.
// It is a publisher with no radio behind it: Start reports Aborted (RadioNotAvailable), Stop reports Stopped.
// Only the members BleBeaconService uses are here.
using System;
using System.Collections.Generic;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success, RadioNotAvailable, ResourceInUse, DeviceNotConnected, OtherError,
        DisabledByPolicy, NotSupported, DisabledByUser, ConsentRequired, TransportNotSupported,
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    using global::Windows.Devices.Bluetooth;
    using global::Windows.Foundation;

    public enum BluetoothLEAdvertisementPublisherStatus { Created, Waiting, Started, Stopping, Stopped, Aborted }

    public sealed class BluetoothLEAdvertisement
    {
        public IList<Guid> ServiceUuids { get; } = new List<Guid>();
    }

    public sealed class BluetoothLEAdvertisementPublisherStatusChangedEventArgs
    {
        internal BluetoothLEAdvertisementPublisherStatusChangedEventArgs(
            BluetoothLEAdvertisementPublisherStatus status, BluetoothError error)
        {
            Status = status;
            Error = error;
        }

        public BluetoothLEAdvertisementPublisherStatus Status { get; }
        public BluetoothError Error { get; }
    }

    public sealed class BluetoothLEAdvertisementPublisher
    {
        public BluetoothLEAdvertisement Advertisement { get; } = new();

        public event TypedEventHandler<BluetoothLEAdvertisementPublisher,
            BluetoothLEAdvertisementPublisherStatusChangedEventArgs>? StatusChanged;

        /// <summary>There is no radio, so advertising aborts at once.</summary>
        public void Start() => Raise(BluetoothLEAdvertisementPublisherStatus.Aborted, BluetoothError.RadioNotAvailable);

        public void Stop() => Raise(BluetoothLEAdvertisementPublisherStatus.Stopped, BluetoothError.Success);

        private void Raise(BluetoothLEAdvertisementPublisherStatus status, BluetoothError error) =>
            StatusChanged?.Invoke(this, new BluetoothLEAdvertisementPublisherStatusChangedEventArgs(status, error));
    }
}
