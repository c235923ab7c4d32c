// Stand-in for the hearing aid on a programmer port, as SDLib reaches it: open, chip, initialise,
// NVM and RAM values per memory, the 512-byte manufacturer data block (its serial number in the
// first 32 bytes, as the maker writes it) and the tone generator.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SDLib
{
    /// <summary>The hearing aid on one programmer port; its state lasts as long as the process.</summary>
    public class Device : IManufacturing
    {
        static readonly Device[] ports = { new Device(CommunicationPort.Left), new Device(CommunicationPort.Right) };

        /// <summary>The device on a port.</summary>
        public static Device On(CommunicationPort port) => ports[(int)port];

        public readonly CommunicationPort Port;
        public bool Present = true;
        public string Chip = "E7160";
        public bool IsOpen { get; private set; }
        public bool Initialized { get; private set; }
        public bool Modeling { get; private set; }
        public bool TonePlaying { get; private set; }
        public int ToneFrequency { get; private set; }
        public int ToneAmplitude { get; private set; }

        Dictionary<int, int[]> nvm, ram;
        readonly byte[] manufacturer_data = new byte[512];

        Device(CommunicationPort port)
        {
            Port = port;
            System.Text.Encoding.ASCII.GetBytes("E7160-" + port + "-0001").CopyTo(manufacturer_data, 0);
        }

        /// <summary>Opens the port through the named programmer; false when no device is present.</summary>
        public bool Open(string programmer)
        {
            if (!Present)
                return false;
            IsOpen = true;
            return true;
        }

        /// <summary>The chip name, or null when the port is not open.</summary>
        public string WhichChip() => IsOpen ? Chip : null;

        /// <summary>
        /// Initialises the device for a product of its chip; false when not open or the chip differs.
        /// A device never initialised before takes the product's values into its NVM. RAM starts as NVM.
        /// </summary>
        public bool Initialize(Product p)
        {
            lock (this)
            {
                if (!IsOpen || p.Library.Chip != Chip)
                    return false;
                if (nvm == null)
                    nvm = Enumerable.Range(0, p.Memories.Count).Append(-2).ToDictionary(m => m, m => p.list(m).Snapshot());
                ram = nvm.ToDictionary(kv => kv.Key, kv => (int[])kv.Value.Clone());
                Initialized = true;
                return true;
            }
        }

        /// <summary>Closes the port; the NVM and manufacturer data stay.</summary>
        public void Close()
        {
            StopTone();
            IsOpen = Initialized = Modeling = false;
        }

        /// <summary>Loads memory mem (-2 system) of the product from the device's NVM or RAM.</summary>
        public void Read(Product p, int mem, bool from_nvm)
        {
            lock (this)
            {
                need_init();
                p.list(mem).Load((from_nvm ? nvm : ram)[mem]);
            }
        }

        /// <summary>Writes memory mem (-2 system) of the product to RAM, or burns it to NVM (RAM follows).</summary>
        public void Write(Product p, int mem, bool to_nvm)
        {
            lock (this)
            {
                need_init();
                int[] v = p.list(mem).Snapshot();
                ram[mem] = v;
                if (to_nvm)
                    nvm[mem] = (int[])v.Clone();
            }
        }

        /// <summary>Copies length bytes of data into the 512-byte manufacturer block at offset.</summary>
        public void WriteManufacturerData(int offset, int length, byte[] data)
        {
            need_init();
            Array.Copy(data, 0, manufacturer_data, offset, length);
        }

        /// <summary>A copy of length bytes of the manufacturer block from offset.</summary>
        public byte[] ReadManufacturerData(int offset, int length)
        {
            need_init();
            var r = new byte[length];
            Array.Copy(manufacturer_data, offset, r, 0, length);
            return r;
        }

        /// <summary>Enters or leaves modeling mode; leaving stops the tone.</summary>
        public void PrepareDeviceForModeling(bool on)
        {
            need_init();
            if (!on)
                StopTone();
            Modeling = on;
        }

        /// <summary>Plays a tone; the device must be prepared for modeling.</summary>
        public void GenerateTone(int freq, int amplitude)
        {
            if (!Modeling)
                throw new InvalidOperationException(Port + ": device is not prepared for modeling");
            ToneFrequency = freq;
            ToneAmplitude = amplitude;
            TonePlaying = true;
            Console.WriteLine(Port + ": tone " + freq + " Hz at " + amplitude);
        }

        /// <summary>Stops the tone; the last tone's frequency and amplitude are kept.</summary>
        public void StopTone()
        {
            if (TonePlaying)
                Console.WriteLine(Port + ": tone " + ToneFrequency + " Hz stopped");
            TonePlaying = false;
        }

        void need_init()
        {
            if (!Initialized)
                throw new InvalidOperationException(Port + ": device is not initialised");
        }
    }
}
