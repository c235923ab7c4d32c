// Stand-in for the Noahlink Wireless library's (Nibelung.*) plain types: UUIDs, bonding identities,
// address kinds, LED patterns and its exception; only what the bridge and its example/tests use.
using System;

namespace Nibelung.Domain
{
    /// <summary>A 128-bit GATT UUID, compared without case.</summary>
    public sealed class Uuid
    {
        readonly Guid value;

        public Uuid(string text) { value = Guid.Parse(text); }

        public override bool Equals(object obj) => obj is Uuid u && u.value == value;
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }

    public enum AddressType { Public, Random }

    /// <summary>What bonding leaves with the host: the device's address and its identity resolving key.</summary>
    public class DeviceIdentity
    {
        public string Address { get; set; }
        public AddressType AddressType { get; set; }
        public string IdentityResolvingKey { get; set; }
    }

    public enum LedPattern { Off = 0, Scanning = 1, Connecting = 2, Idle = 3, Connected = 4 }
}

namespace Nibelung.CPD.Exceptions
{
    /// <summary>A failure of the dongle or of the link to a device.</summary>
    public class CPDException : Exception
    {
        public CPDException(string message) : base(message) { }
    }
}
