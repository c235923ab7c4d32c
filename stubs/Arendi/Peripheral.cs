// Stand-in for Arendi.BleLibrary's remote side: a BLE peripheral with its GATT services and characteristics. The
// one peripheral is a simulated hearing aid: it echoes each command as its response (readable and notified) and
// echoes each COBS frame written to its V2 characteristic; it needs a connection and a bond for GATT access.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Arendi.BleLibrary.Local;
using Arendi.BleLibrary.Service;
using Arendi.BleLibrary.Utility;

namespace Arendi.BleLibrary.Remote
{
    public interface IPeripheral
    {
        string Address { get; }
        int Rssi { get; }
        bool IsConnected { get; }
        /// <summary>The services found by the last DiscoverServices of this connection.</summary>
        IList<IService> ServiceList { get; }
        event EventHandler<AttMtuChangedEventArgs> AttMtuChanged;
        event EventHandler<DataLengthChangedEventArgs> DataLengthChanged;
        void Connect();
        void Disconnect();
        /// <summary>Negotiates the ATT MTU; AttMtuChanged tells the result.</summary>
        void RequestAttMtu(int mtu);
        /// <summary>Negotiates the link-layer data length; DataLengthChanged tells the result.</summary>
        void RequestDataLength(int octets);
        void DiscoverServices();
        IService FindService(Uuid uuid);
    }

    public class AttMtuChangedEventArgs : EventArgs
    {
        public AttMtuChangedEventArgs(int mtu) { Mtu = mtu; }

        public int Mtu { get; }
    }

    public class DataLengthChangedEventArgs : EventArgs
    {
        public DataLengthChangedEventArgs(int maxTxOctets, int maxRxOctets) { MaxTxOctets = maxTxOctets; MaxRxOctets = maxRxOctets; }

        public int MaxTxOctets { get; }
        public int MaxRxOctets { get; }
    }

    /// <summary>The simulated hearing aid.</summary>
    class Peripheral : IPeripheral
    {
        const string Base = "-0000-1000-8000-00805f9b34fb";
        static readonly Uuid HaService = new Uuid("32b21b6c-5f81-4820-91e3-56f01522c37a"),
            Response = new Uuid("62375654-1a7a-4701-9346-dfd02b69835a"), Command = new Uuid("4628e4ff-830d-4652-9852-f126fda2d1fa"),
            Frames = new Uuid("929693cd-a16d-4fd9-b548-d761ef77e634");
        readonly string name;
        readonly BondManager bonds;
        readonly List<byte> frame = new List<byte>();

        public Peripheral(string address, string name, int rssi, BondManager bonds)
        {
            Address = address;
            Rssi = rssi;
            this.name = name;
            this.bonds = bonds;
        }

        public string Address { get; }
        public int Rssi { get; }
        public bool IsConnected { get; private set; }
        public IList<IService> ServiceList { get; } = new List<IService>();
        public event EventHandler<AttMtuChangedEventArgs> AttMtuChanged;
        public event EventHandler<DataLengthChangedEventArgs> DataLengthChanged;

        /// <summary>Name and manufacturer data (test company id 0xFFFF, then the address bytes).</summary>
        internal AdvertiseInfoList Advertising()
        {
            byte[] maker = new byte[] { 0xFF, 0xFF }.Concat(Address.Split(':').Select(h => Convert.ToByte(h, 16))).ToArray();
            return new AdvertiseInfoList { new AdvertiseInfo(AdvertiseType.CompleteLocalName, Encoding.ASCII.GetBytes(name)),
                new AdvertiseInfo(AdvertiseType.ManufacturerSpecificData, maker) };
        }

        public void Connect() { IsConnected = true; }

        public void Disconnect()
        {
            CheckLink(false);
            IsConnected = false;
            ServiceList.Clear();
            frame.Clear();
        }

        public void RequestAttMtu(int mtu)
        {
            CheckLink(false);
            AttMtuChanged?.Invoke(this, new AttMtuChangedEventArgs(Math.Min(mtu, 247)));
        }

        public void RequestDataLength(int octets)
        {
            CheckLink(false);
            DataLengthChanged?.Invoke(this, new DataLengthChangedEventArgs(Math.Min(octets, 251), 251));
        }

        public void DiscoverServices()
        {
            CheckLink(false);
            ServiceList.Clear();
            ServiceList.Add(new GattService(HaService, new Characteristic(this, Response, Property.Read | Property.Notify),
                new Characteristic(this, Command, Property.Write | Property.WriteWithoutResponse),
                new Characteristic(this, Frames, Property.Read | Property.Write | Property.Notify)));
        }

        public IService FindService(Uuid uuid) { return ServiceList.FirstOrDefault(s => s.Uuid.Equals(uuid)); }

        internal void CheckLink(bool bonded)
        {
            if (!IsConnected) throw new InvalidOperationException("Peripheral not connected");
            if (bonded && !bonds.IsBonded(Address)) throw new InvalidOperationException("Insufficient authentication");
        }

        /// <summary>The aid's answer to a write: a command comes back as the response, a V2 frame (ending in 0) as is.</summary>
        internal void Written(Characteristic c, byte[] data)
        {
            IService ha = FindService(HaService);
            if (c.Uuid.Equals(Command))
                ((Characteristic)ha.GetCharacteristic(Response)).Update(data);
            else if (c.Uuid.Equals(Frames))
                foreach (byte b in data)
                {
                    frame.Add(b);
                    if (b != 0) continue;
                    c.Update(frame.ToArray());
                    frame.Clear();
                }
            else
                c.Update(data);
        }
    }
}

namespace Arendi.BleLibrary.Service
{
    [Flags]
    public enum Property { Read = 0x02, WriteWithoutResponse = 0x04, Write = 0x08, Notify = 0x10 }

    public interface IService
    {
        Uuid Uuid { get; }
        IList<ICharacteristic> Characteristics { get; }
        ICharacteristic GetCharacteristic(Uuid uuid);
    }

    public interface ICharacteristic
    {
        Uuid Uuid { get; }
        Property Property { get; }
        /// <summary>Raised with the new bytes when the peripheral notifies.</summary>
        event EventHandler<ValueUpdatedEventArgs> ValueUpdated;
        byte[] Read();
        void Write(byte[] data);
    }

    public class ValueUpdatedEventArgs : EventArgs
    {
        public ValueUpdatedEventArgs(byte[] value) { Value = value; }

        public byte[] Value { get; }
    }

    class GattService : IService
    {
        public GattService(Uuid uuid, params ICharacteristic[] characteristics) { Uuid = uuid; Characteristics = characteristics; }

        public Uuid Uuid { get; }
        public IList<ICharacteristic> Characteristics { get; }
        public ICharacteristic GetCharacteristic(Uuid uuid) { return Characteristics.FirstOrDefault(c => c.Uuid.Equals(uuid)); }
        public override string ToString() { return "Service " + Uuid.ToStringUpper(); }
    }

    /// <summary>A characteristic of the simulated aid. A notifying one is a pipe: updates queue up and a read takes them.</summary>
    class Characteristic : ICharacteristic
    {
        readonly Remote.Peripheral owner;
        readonly List<byte> value = new List<byte>();

        public Characteristic(Remote.Peripheral owner, Uuid uuid, Property property, byte[] value = null)
        {
            this.owner = owner;
            Uuid = uuid;
            Property = property;
            if (value != null) this.value.AddRange(value);
        }

        public Uuid Uuid { get; }
        public Property Property { get; }
        public event EventHandler<ValueUpdatedEventArgs> ValueUpdated;

        bool Pipe { get { return (Property & Property.Notify) != 0; } }

        public byte[] Read()
        {
            owner.CheckLink(true);
            byte[] v = value.ToArray();
            if (Pipe) value.Clear();
            return v;
        }

        public void Write(byte[] data)
        {
            owner.CheckLink(true);
            owner.Written(this, data);
        }

        internal void Update(byte[] data)
        {
            if (!Pipe) value.Clear();
            value.AddRange(data);
            if (Pipe) ValueUpdated?.Invoke(this, new ValueUpdatedEventArgs(data));
        }
    }
}
