// Stand-in for a BLE hearing aid as the Noahlink Wireless library shows it (Nibelung.CPD.Device,
// Nibelung.CPD.GATT): link, bonding, MTU and packet length, and one service whose characteristics
// answer what is written to them (commands on a small memory, echoed V2 frames, a stored setting).
using System;
using System.Collections.Generic;
using System.Linq;
using Nibelung.CPD.Exceptions;
using Nibelung.CPD.GATT;
using Nibelung.Domain;

namespace Nibelung.CPD.Device
{
    public interface IBleDevice
    {
        string Address { get; }
        AddressType AddressType { get; }
        string Name { get; }
        byte[] ManufacturerData { get; }
        int RSSI { get; }
        int MtuSize { get; }
        ISecurityManager SecurityManager { get; }
        ServiceCollection Services { get; }
        event EventHandler<DisconnectEventArgs> OnDisconnect;
        event EventHandler<PacketLengthUpdateEventArgs> OnPacketLengthUpdate;
        void Connect(ushort minInterval, ushort maxInterval, ushort slaveLatency, bool waitForConnection, ushort supervisionTimeout);
        void Disconnect();
        void NegotiateMTU();
        void UpdatePacketLength(int octets);
        void DiscoverServices();
    }

    public interface ISecurityManager
    {
        DeviceIdentity PerformBonding(string passkey);
        /// <summary>Index of the accepted identity, or -1.</summary>
        int ResolveDeviceIdentity(DeviceIdentity identity);
    }

    public class DisconnectEventArgs : EventArgs
    {
    }

    public class PacketLengthUpdateEventArgs : EventArgs
    {
        public PacketLengthUpdateEventArgs(int rx, int tx) { MaxRxOctets = rx; MaxTxOctets = tx; }
        public int MaxRxOctets { get; }
        public int MaxTxOctets { get; }
    }

    /// <summary>
    /// The hearing aid. Commands written to the command characteristic: 0x01 address bytes... stores
    /// bytes into its 256-byte memory (answer 01 00); 0x02 address count reads them (answer 02 bytes...);
    /// any other gives cmd FF. Answers are queued on the answer characteristic and notified.
    /// </summary>
    public class HearingAid : IBleDevice, ISecurityManager
    {
        public const string ServiceUuid = "7a1e0001-6c4f-4d2b-9e3a-5b8c0d1f2e30";
        public const string AnswerUuid = "7a1e0002-6c4f-4d2b-9e3a-5b8c0d1f2e30";
        public const string CommandUuid = "7a1e0003-6c4f-4d2b-9e3a-5b8c0d1f2e30";
        public const string FrameUuid = "7a1e0004-6c4f-4d2b-9e3a-5b8c0d1f2e30";
        public const string SettingUuid = "7a1e0005-6c4f-4d2b-9e3a-5b8c0d1f2e30";

        readonly CPDevice dongle;
        readonly byte[] memory = new byte[256];
        readonly Queue<byte> answers = new Queue<byte>();
        byte[] setting = new byte[0];
        string bonded_key;

        internal HearingAid(CPDevice dongle, string address, string name)
        {
            this.dongle = dongle;
            Address = address;
            Name = name;
        }

        public string Address { get; }
        public AddressType AddressType => AddressType.Public;
        public string Name { get; }
        public byte[] ManufacturerData => new byte[] { 0x4C, 0x56, 0x02, 0x01, 0x03, 0x00 };
        public int RSSI => Connected ? -52 : -61;
        public int MtuSize { get; private set; } = 23;
        public bool InRange { get; set; } = true;
        public bool Connected { get; private set; }
        public int ConnectAttempts { get; private set; }
        public ISecurityManager SecurityManager => this;
        public ServiceCollection Services { get; private set; } = new ServiceCollection();
        public event EventHandler<DisconnectEventArgs> OnDisconnect;
        public event EventHandler<PacketLengthUpdateEventArgs> OnPacketLengthUpdate;

        /// <summary>
        /// This stub ignores all five arguments and fails only when the dongle is unplugged or
        /// InRange is false, counting every attempt, failed or not, in ConnectAttempts. On a real
        /// BLE link the interval, latency and supervision timeout arguments set the connection
        /// parameters.
        /// </summary>
        public void Connect(ushort minInterval, ushort maxInterval, ushort slaveLatency, bool waitForConnection, ushort supervisionTimeout)
        {
            ConnectAttempts++;
            if (!dongle.Plugged || !InRange)
                throw new CPDException("Connection to " + Address + " failed");
            Connected = true;
            MtuSize = 23;
        }

        public void Disconnect()
        {
            require_link();
            LinkLost();
            OnDisconnect?.Invoke(this, new DisconnectEventArgs());
        }

        internal void LinkLost()
        {
            Connected = false;
            Services = new ServiceCollection();
        }

        public void NegotiateMTU()
        {
            require_link();
            // The stub sets 247 with no exchange with the peer. A real ATT MTU exchange settles on
            // the smaller of the two sides' values.
            MtuSize = 247;
        }

        public void UpdatePacketLength(int octets)
        {
            require_link();
            int n = Math.Min(Math.Max(octets, 27), 251);
            OnPacketLengthUpdate?.Invoke(this, new PacketLengthUpdateEventArgs(n, n));
        }

        /// <summary>Builds fresh service objects for this link.</summary>
        public void DiscoverServices()
        {
            require_link();
            Characteristic answer = null, frame = null;
            answer = new Characteristic(this, AnswerUuid, true, () => take_answer(), null);
            frame = new Characteristic(this, FrameUuid, true, null, v => frame.Notify(v));
            Services = new ServiceCollection(new Service(ServiceUuid,
                answer,
                new Characteristic(this, CommandUuid, false, null, v => run_command(v, answer)),
                frame,
                new Characteristic(this, SettingUuid, false, () => setting, v => setting = v)));
        }

        public DeviceIdentity PerformBonding(string passkey)
        {
            require_link();
            // The passkey is ignored here, so any string bonds, whereas in BLE passkey pairing a
            // wrong passkey fails. Each call makes a new random key that replaces the last one, so
            // identities from earlier bondings stop resolving.
            bonded_key = Guid.NewGuid().ToString("N");
            return new DeviceIdentity { Address = Address, AddressType = AddressType, IdentityResolvingKey = bonded_key };
        }

        public int ResolveDeviceIdentity(DeviceIdentity identity)
        {
            return identity.Address == Address && bonded_key != null && identity.IdentityResolvingKey == bonded_key ? 0 : -1;
        }

        internal void require_link()
        {
            if (!Connected)
                throw new CPDException(Address + " is not connected");
        }

        byte[] take_answer()
        {
            int n = Math.Min(answers.Count, MtuSize - 1);
            byte[] part = new byte[n];
            for (int i = 0; i < n; i++)
                part[i] = answers.Dequeue();
            return part;
        }

        void run_command(byte[] packet, Characteristic answer)
        {
            byte[] reply;
            if (packet[0] == 0x01 && packet.Length >= 2)
            {
                Array.Copy(packet, 2, memory, packet[1], packet.Length - 2);
                reply = new byte[] { 0x01, 0x00 };
            }
            else if (packet[0] == 0x02 && packet.Length >= 3)
                reply = new byte[] { 0x02 }.Concat(memory.Skip(packet[1]).Take(packet[2])).ToArray();
            else
                reply = new byte[] { packet[0], 0xFF };
            foreach (byte b in reply)
                answers.Enqueue(b);
            answer.Notify(reply);
        }
    }
}

namespace Nibelung.CPD.GATT
{
    public interface IService
    {
        Uuid Uuid { get; }
        CharacteristicCollection Characteristics { get; }
    }

    public interface ICharacteristic
    {
        Uuid Uuid { get; }
        bool CanNotify { get; }
        bool CanIndicate { get; }
        CharacteristicValue ReadValue();
        void WriteValue(byte[] value);
        event EventHandler<CharacteristicValueEventArgs> OnValueChanged;
    }

    public class CharacteristicValue
    {
        public CharacteristicValue(byte[] data) { Data = data; }
        public IReadOnlyCollection<byte> Data { get; }
    }

    public class CharacteristicValueEventArgs : EventArgs
    {
        public CharacteristicValueEventArgs(byte[] value) { Value = value; }
        public byte[] Value { get; }
    }

    /// <summary>Services by UUID (text or Uuid); an unknown one gives null.</summary>
    public class ServiceCollection : List<IService>
    {
        public ServiceCollection(params IService[] services) : base(services) { }
        public IService this[Uuid uuid] => Find(s => s.Uuid.Equals(uuid));
        public IService this[string uuid] => this[new Uuid(uuid)];
    }

    /// <summary>Characteristics by UUID (text or Uuid); an unknown one gives null.</summary>
    public class CharacteristicCollection : List<ICharacteristic>
    {
        public CharacteristicCollection(IEnumerable<ICharacteristic> items) : base(items) { }
        public ICharacteristic this[Uuid uuid] => Find(c => c.Uuid.Equals(uuid));
        public ICharacteristic this[string uuid] => this[new Uuid(uuid)];
    }

    public class Service : IService
    {
        public Service(string uuid, params ICharacteristic[] characteristics)
        {
            Uuid = new Uuid(uuid);
            Characteristics = new CharacteristicCollection(characteristics);
        }

        public Uuid Uuid { get; }
        public CharacteristicCollection Characteristics { get; }
    }

    /// <summary>A characteristic whose reads and writes go to its device while the link is up.</summary>
    public class Characteristic : ICharacteristic
    {
        readonly Device.HearingAid device;
        readonly Func<byte[]> read;
        readonly Action<byte[]> write;

        public Characteristic(Device.HearingAid device, string uuid, bool notify, Func<byte[]> read, Action<byte[]> write)
        {
            this.device = device;
            Uuid = new Uuid(uuid);
            CanNotify = notify;
            this.read = read;
            this.write = write;
        }

        public Uuid Uuid { get; }
        public bool CanNotify { get; }
        public bool CanIndicate => false;
        public event EventHandler<CharacteristicValueEventArgs> OnValueChanged;

        public CharacteristicValue ReadValue()
        {
            device.require_link();
            if (read == null)
                throw new CPDException("Characteristic " + Uuid + " cannot be read");
            return new CharacteristicValue(read());
        }

        public void WriteValue(byte[] value)
        {
            device.require_link();
            if (write == null)
                throw new CPDException("Characteristic " + Uuid + " cannot be written");
            write(value);
        }

        internal void Notify(byte[] value) { OnValueChanged?.Invoke(this, new CharacteristicValueEventArgs(value)); }
    }
}
