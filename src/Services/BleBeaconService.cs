/*
 * Advertises a Bluetooth LE service UUID parsed from a string, and tracks whether advertising runs
 * and the last error. Start calls Stop first, then builds a publisher, subscribes to its status
 * changes and starts it. The status handler keeps IsAdvertising and LastError current afterwards.
 * Stop and Dispose unsubscribe and stop the publisher, and clear state even if the platform call
 * throws.
 */
using System;
using Windows.Devices.Bluetooth.Advertisement;

namespace RalvoLio.Windows.Services;

/// <summary>
/// BLE advertiser that publishes the given beacon UUID as a service UUID.
/// </summary>
public sealed class BleBeaconService : IDisposable
{
    private BluetoothLEAdvertisementPublisher? _publisher;

    public bool IsAdvertising { get; private set; }
    public string? LastError { get; private set; }

    public bool Start(string beaconUuid)
    {
        // Clears any earlier publisher first, so an invalid UUID also leaves nothing advertising.
        Stop();
        try
        {
            if (!Guid.TryParse(beaconUuid, out var guid))
            {
                LastError = "Invalid beacon UUID";
                return false;
            }

            var publisher = new BluetoothLEAdvertisementPublisher();
            publisher.Advertisement.ServiceUuids.Add(guid);
            publisher.StatusChanged += OnStatusChanged;
            _publisher = publisher;
            IsAdvertising = true;
            LastError = null;
            // Started once the state is set, so a status it reports at once, such as an abort, stands.
            publisher.Start();
            return true;
        }
        catch (Exception ex)
        {
            // publisher.Start can throw after state was set, so the state is rolled back here.
            LastError = ex.Message;
            IsAdvertising = false;
            _publisher = null;
            return false;
        }
    }

    private void OnStatusChanged(BluetoothLEAdvertisementPublisher sender,
        BluetoothLEAdvertisementPublisherStatusChangedEventArgs args)
    {
        try
        {
            // Any status other than Started, such as Waiting or Stopped, counts as not
            // advertising.
            IsAdvertising = args.Status == BluetoothLEAdvertisementPublisherStatus.Started;
            if (args.Status == BluetoothLEAdvertisementPublisherStatus.Aborted)
            {
                LastError = "Advertising aborted (error " + args.Error + ")";
            }
        }
        catch { }
    }

    public void Stop()
    {
        try
        {
            if (_publisher != null)
            {
                // Unsubscribed before stopping, so the old publisher's later events cannot change
                // state.
                _publisher.StatusChanged -= OnStatusChanged;
                _publisher.Stop();
            }
        }
        catch { }
        finally
        {
            _publisher = null;
            IsAdvertising = false;
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
