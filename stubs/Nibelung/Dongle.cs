// Stand-in for the Noahlink Wireless dongle (Nibelung.CPD): opening it on the USB port, scanning
// for the hearing aid around it, its LEDs and its removal from USB.
using System;
using System.Collections.Generic;
using Nibelung.CPD.Device;
using Nibelung.Domain;

namespace Nibelung.CPD
{
    public interface ICPDevice
    {
        Leds LED { get; }
        IReadOnlyCollection<IBleDevice> ScannedDevices { get; }
        event EventHandler<ScannedDeviceUpdateEventArgs> OnScannedDevicesUpdates;
        event EventHandler<USBDisconnectEventArgs> OnUSBDisconnected;
        void StartScanning(bool active);
        void StopScanning();
    }

    /// <summary>The dongle's LEDs: the pattern last set.</summary>
    public class Leds
    {
        public LedPattern Pattern { get; private set; }

        public void SetLeds(LedPattern pattern) { Pattern = pattern; }
    }

    public class ScannedDeviceUpdateEventArgs : EventArgs
    {
        public ScannedDeviceUpdateEventArgs(IReadOnlyList<IBleDevice> devices) { Devices = devices; }
        public IReadOnlyList<IBleDevice> Devices { get; }
    }

    public class USBDisconnectEventArgs : EventArgs
    {
        public USBDisconnectEventArgs(string message) { Message = message; }
        public string Message { get; }
    }

    /// <summary>The one dongle on the USB port, with the one hearing aid around it.</summary>
    public class CPDevice : ICPDevice
    {
        static readonly CPDevice port = new CPDevice();
        readonly List<IBleDevice> scanned = new List<IBleDevice>();

        CPDevice() { HearingAid = new HearingAid(this, "D0:CA:6E:12:34:56", "Lanvotia HA-R"); }

        /// <summary>The dongle when it is plugged in, else null.</summary>
        public static CPDevice Open() => port.Plugged ? port : null;

        public bool Plugged { get; private set; } = true;
        public HearingAid HearingAid { get; }
        public Leds LED { get; } = new Leds();
        public IReadOnlyCollection<IBleDevice> ScannedDevices => scanned;
        public event EventHandler<ScannedDeviceUpdateEventArgs> OnScannedDevicesUpdates;
        public event EventHandler<USBDisconnectEventArgs> OnUSBDisconnected;

        /// <summary>Starts a fresh scan; the hearing aid is reported when it is in range.</summary>
        public void StartScanning(bool active)
        {
            scanned.Clear();
            LED.SetLeds(LedPattern.Scanning);
            if (HearingAid.InRange)
                scanned.Add(HearingAid);
            OnScannedDevicesUpdates?.Invoke(this, new ScannedDeviceUpdateEventArgs(scanned.ToArray()));
        }

        public void StopScanning() { LED.SetLeds(LedPattern.Idle); }

        /// <summary>Pulls the dongle from USB: the hearing aid's link is gone and the removal is reported.</summary>
        public void Unplug()
        {
            Plugged = false;
            HearingAid.LinkLost();
            OnUSBDisconnected?.Invoke(this, new USBDisconnectEventArgs("Noahlink Wireless removed from USB"));
        }

        public void Plug() { Plugged = true; }
    }
}
