// Stand-in for Arendi.BleLibrary's central side: an RSL10 dongle on a COM port (its system information, scanning,
// bond manager), BLE UUIDs and advertising data. The one device in range is a simulated hearing aid (Peripheral.cs).
using System;
using System.Collections.Generic;
using Arendi.BleLibrary.Remote;
using Arendi.BleLibrary.Utility;

namespace Arendi.BleLibrary
{
    /// <summary>A 128-bit BLE UUID.</summary>
    public sealed class Uuid
    {
        readonly Guid value;

        public Uuid(string text) { value = Guid.Parse(text); }

        /// <summary>The UUID in upper-case hex with dashes.</summary>
        public string ToStringUpper() { return value.ToString().ToUpperInvariant(); }

        public override string ToString() { return value.ToString(); }

        public override bool Equals(object obj) { return obj is Uuid u && u.value == value; }

        public override int GetHashCode() { return value.GetHashCode(); }
    }
}

namespace Arendi.BleLibrary.Local
{
    /// <summary>The dongle's BLE central.</summary>
    public interface ICentral
    {
        /// <summary>What the dongle reports of itself, e.g. "App Version".</summary>
        IDictionary<string, string> SystemInformation { get; }
        IBondManager BondManager { get; }
        event EventHandler<PeripheralDiscoveredEventArgs> PeripheralDiscovered;
        void StartScan();
        void StopScan();
    }

    /// <summary>Keeps the bonds (keys) of the peripherals the central has bonded with.</summary>
    public interface IBondManager
    {
        /// <summary>Bonds with a connected peripheral; a bonded one stays bonded.</summary>
        void Bond(IPeripheral peripheral);
    }

    public class PeripheralDiscoveredEventArgs : EventArgs
    {
        public PeripheralDiscoveredEventArgs(IPeripheral peripheral, AdvertiseInfoList advertiseInfo)
        {
            Peripheral = peripheral;
            AdvertiseInfo = advertiseInfo;
        }

        public IPeripheral Peripheral { get; }
        public AdvertiseInfoList AdvertiseInfo { get; }
    }

    /// <summary>An RSL10 dongle opened on a COM port, with one hearing aid in range.</summary>
    public class Central : ICentral
    {
        readonly List<Peripheral> inRange = new List<Peripheral>();

        public Central(string portName)
        {
            SystemInformation = new Dictionary<string, string> { { "Port", portName }, { "App Version", "1.3.0" } };
            BondManager = new BondManager();
            inRange.Add(new Peripheral("D0:0C:4A:1E:22:7F", "RSL10 HA", -58, (BondManager)BondManager));
        }

        public IDictionary<string, string> SystemInformation { get; }
        public IBondManager BondManager { get; }
        public event EventHandler<PeripheralDiscoveredEventArgs> PeripheralDiscovered;

        /// <summary>Scans: each peripheral in range is reported at once with its advertising.</summary>
        public void StartScan()
        {
            foreach (Peripheral p in inRange)
                PeripheralDiscovered?.Invoke(this, new PeripheralDiscoveredEventArgs(p, p.Advertising()));
        }

        /// <summary>Reports are all made in StartScan, so nothing is left to stop.</summary>
        public void StopScan() { }
    }

    class BondManager : IBondManager
    {
        readonly HashSet<string> bonds = new HashSet<string>();

        public void Bond(IPeripheral peripheral)
        {
            if (!peripheral.IsConnected) throw new InvalidOperationException("Bonding needs a connection");
            bonds.Add(peripheral.Address);
        }

        internal bool IsBonded(string address) { return bonds.Contains(address); }
    }
}

namespace Arendi.BleLibrary.Utility
{
    public enum AdvertiseType { CompleteLocalName = 0x09, ManufacturerSpecificData = 0xFF }

    /// <summary>One AD structure of an advertising packet.</summary>
    public class AdvertiseInfo
    {
        public AdvertiseInfo(AdvertiseType type, byte[] data) { Type = type; Data = data; }

        public AdvertiseType Type { get; }
        public byte[] Data { get; }
    }

    /// <summary>The AD structures a peripheral advertised.</summary>
    public class AdvertiseInfoList : List<AdvertiseInfo>
    {
    }
}
