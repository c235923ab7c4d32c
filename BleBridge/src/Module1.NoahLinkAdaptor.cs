// Noahlink Wireless part of Module1: its native blocks and their types, the adaptor's set-up and teardown, state, send and V2 receive, beside the calls in Module1.NoahLink.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Nibelung.CPD;
using Nibelung.CPD.Device;
using Nibelung.CPD.GATT;
using Nibelung.Domain;
using NLog;
using NLog.Config;
using NLog.Targets;

/// <summary>
/// Native block of a Noahlink adaptor, used by offset: +0/+4/+8/+12 UUID handles (service, receive,
/// send, V2), +16 AdaptorCallBacks, +20 identity string (8 bytes), +28 manufacturing data (40) with its
/// length at +68, +72 device, +76 dongle, +80 USB-disconnect handler, +84 semaphore, +92 callback list,
/// +96 state, +100 error text (256), +356 max payload, +360 count of V2 bytes held at +364 (3012),
/// +3376 host delegate (8 bytes), +3384 name string (8 bytes), +3392 USB-gone flag, +3396 disconnect
/// handler, +3400 packet-length handler.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 3408)]
internal struct NoahLinkAdaptor { }

/// <summary>
/// Native block of the Noahlink manager: +0 dongle, +4 scan result, +8 assembly resolver, +16 handle
/// of the NLog logger (handed to ScanResult), +20 scan handler.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct Manager { }

internal struct BleDeviceRoot { int handle; }
internal struct CpDeviceRoot { int handle; }
internal struct CallBackListRoot { int handle; }
internal struct ScanResultRoot { int handle; }
internal struct ScanHandlerRoot { int handle; }
internal struct ResolveHandlerRoot { int handle; }
internal struct UsbDisconnectHandlerRoot { int handle; }
internal struct PacketLengthHandlerRoot { int handle; }
internal struct DisconnectHandlerRoot { int handle; }

/// <summary>Keeps the addresses a scan reports and logs each device once.</summary>
internal class ScanResult
{
    internal readonly List<string> found = new List<string>();
    readonly Logger log;

    public ScanResult(int logger)
    {
        log = (Logger)GCHandle.FromIntPtr(new IntPtr(logger)).Target;
    }

    public void DeviceFoundEvent(object sender, ScannedDeviceUpdateEventArgs e)
    {
        foreach (IBleDevice device in e.Devices)
            if (!found.Contains(device.Address))
            {
                found.Add(device.Address);
                log.Info("Noahlink found device {0} \"{1}\" RSSI {2}", device.Address, device.Name, device.RSSI);
            }
    }
}

internal unsafe partial class AdaptorCallBacks
{
    readonly NoahLinkAdaptor* noahlink;

    public AdaptorCallBacks(NoahLinkAdaptor* a) { noahlink = a; }

    public void OnUsbDisconnected(object sender, USBDisconnectEventArgs e) { Module1.AdaptorOnUsbDisconnected(noahlink, e.Message); }
    public void OnDisconnected(object sender, DisconnectEventArgs e) { Module1.AdaptorOnDisconnected(noahlink); }
    public void OnPacketLengthUpdated(object sender, PacketLengthUpdateEventArgs e) { Module1.AdaptorComputeMaxPayload(noahlink, e.MaxRxOctets, e.MaxTxOctets); }
}

internal unsafe partial class CharacteristicCallBack
{
    readonly NoahLinkAdaptor* noahlink;
    readonly IService noahlink_service;
    readonly ICharacteristic noahlink_characteristic;

    public CharacteristicCallBack(NoahLinkAdaptor* a, IService service, ICharacteristic characteristic)
    {
        noahlink = a;
        noahlink_service = service;
        noahlink_characteristic = characteristic;
        characteristic.OnValueChanged += (sender, e) => Module1.AdaptorOnValue(noahlink, noahlink_service, noahlink_characteristic, e.Value);
    }
}

internal partial class Module1
{
    internal static unsafe void* sharedManager;

    const string noahlink_service = "7a1e0001-6c4f-4d2b-9e3a-5b8c0d1f2e30";
    const string noahlink_receive = "7a1e0002-6c4f-4d2b-9e3a-5b8c0d1f2e30";
    const string noahlink_send = "7a1e0003-6c4f-4d2b-9e3a-5b8c0d1f2e30";
    const string noahlink_v2 = "7a1e0004-6c4f-4d2b-9e3a-5b8c0d1f2e30";
    const int v2_held_max = 3012;

    /// <summary>
    /// Loads the dongle library's assemblies from the driver folder when they are asked for; nothing is
    /// installed when no folder is given (RSL10) or that folder is the bridge's own.
    /// </summary>
    internal static void InstallAssemblyResolver(ref ResolveEventHandler handler, string path)
    {
        if (path.Length == 0 || PathsEqual(path, Path.GetDirectoryName(typeof(Module1).Assembly.Location)))
            return;
        handler = (sender, e) =>
        {
            string file = Path.Combine(path, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        };
        AppDomain.CurrentDomain.AssemblyResolve += handler;
    }

    /// <summary>Opens the dongle (none there leaves the dongle slot null) and sets up logging.</summary>
    internal static unsafe Manager* ManagerConstruct(Manager* a, ResolveEventHandler resolver, string nlwpath)
    {
        Module1.AllocCpDevice((CpDeviceRoot*)a);
        Module1.AllocScanResult((ScanResultRoot*)((byte*)a + 4L));
        Module1.SetResolveHandler(Module1.AllocResolveHandler((ResolveHandlerRoot*)((byte*)a + 8L)), resolver);
        *(int*)((byte*)a + 12L) = 0;
        if (LogManager.Configuration == null)
        {
            LoggingConfiguration config = new LoggingConfiguration();
            config.AddRule(LogLevel.Info, LogLevel.Fatal, new ConsoleTarget("console") { Layout = "${message}" });
            LogManager.Configuration = config;
        }
        Logger log = LogManager.GetLogger("Noahlink");
        *(int*)((byte*)a + 16L) = (int)GCHandle.ToIntPtr(GCHandle.Alloc(log));
        Module1.AllocScanHandler((ScanHandlerRoot*)((byte*)a + 20L));
        Module1.SetCpDevice((CpDeviceRoot*)a, CPDevice.Open());
        log.Info(Module1.ManagerIsOpen(a) ? "Noahlink Wireless opened, drivers in {0}" : "No Noahlink Wireless found, drivers in {0}", nlwpath);
        return a;
    }

    internal static unsafe void ManagerDestroy(Manager* a)
    {
        AppDomain.CurrentDomain.AssemblyResolve -= Module1.GetResolveHandler((ResolveHandlerRoot*)((byte*)a + 8L));
        Module1.FreeCpDevice((CpDeviceRoot*)a);
        Module1.FreeScanResult((ScanResultRoot*)((byte*)a + 4L));
        Module1.FreeResolveHandler((ResolveHandlerRoot*)((byte*)a + 8L));
        GCHandle.FromIntPtr(new IntPtr(*(int*)((byte*)a + 16L))).Free();
        Module1.FreeScanHandler((ScanHandlerRoot*)((byte*)a + 20L));
    }

    /// <summary>Sets up an adaptor for a scanned device (layout at NoahLinkAdaptor).</summary>
    internal static unsafe NoahLinkAdaptor* AdaptorConstruct(NoahLinkAdaptor* a, IBleDevice device, ICPDevice cp)
    {
        for (int i = 0; i < 3408; i++)
            ((byte*)a)[i] = 0;
        Module1.AllocUuid((UuidRoot*)a, new Uuid(noahlink_service));
        Module1.AllocUuid((UuidRoot*)((byte*)a + 4L), new Uuid(noahlink_receive));
        Module1.AllocUuid((UuidRoot*)((byte*)a + 8L), new Uuid(noahlink_send));
        Module1.AllocUuid((UuidRoot*)((byte*)a + 12L), new Uuid(noahlink_v2));
        *(sbyte**)((byte*)a + 20L) = Module1.dup_string(device.Address);
        *(sbyte**)((byte*)a + 3384L) = Module1.dup_string(device.Name);
        byte[] maker = device.ManufacturerData;
        *(int*)((byte*)a + 68L) = Math.Min(maker.Length, 40);
        Marshal.Copy(maker, 0, (IntPtr)((byte*)a + 28L), *(int*)((byte*)a + 68L));
        Module1.SetBleDevice(Module1.AllocBleDevice((BleDeviceRoot*)((byte*)a + 72L)), device);
        Module1.SetCpDevice(Module1.AllocCpDevice((CpDeviceRoot*)((byte*)a + 76L)), cp);
        Module1.SetSemaphore(Module1.AllocSemaphore((SemaphoreRoot*)((byte*)a + 84L)), new SemaphoreSlim(0));
        Module1.SetCallBackList(Module1.AllocCallBackList((CallBackListRoot*)((byte*)a + 92L)), new List<CharacteristicCallBack>());
        AdaptorCallBacks callBacks = new AdaptorCallBacks(a);
        Module1.SetAdaptorCallBacks(Module1.AllocAdaptorCallBacks((AdaptorCallBacksRoot*)((byte*)a + 16L)), callBacks);
        Module1.SetUsbDisconnectHandler(Module1.AllocUsbDisconnectHandler((UsbDisconnectHandlerRoot*)((byte*)a + 80L)), callBacks.OnUsbDisconnected);
        Module1.SetDisconnectHandler(Module1.AllocDisconnectHandler((DisconnectHandlerRoot*)((byte*)a + 3396L)), callBacks.OnDisconnected);
        Module1.SetPacketLengthHandler(Module1.AllocPacketLengthHandler((PacketLengthHandlerRoot*)((byte*)a + 3400L)), callBacks.OnPacketLengthUpdated);
        cp.OnUSBDisconnected += Module1.GetUsbDisconnectHandler((UsbDisconnectHandlerRoot*)((byte*)a + 80L));
        device.OnDisconnect += Module1.GetDisconnectHandler((DisconnectHandlerRoot*)((byte*)a + 3396L));
        device.OnPacketLengthUpdate += Module1.GetPacketLengthHandler((PacketLengthHandlerRoot*)((byte*)a + 3400L));
        return a;
    }

    internal static unsafe void AdaptorDestroy(NoahLinkAdaptor* a)
    {
        IBleDevice device = Module1.GetBleDevice((BleDeviceRoot*)((byte*)a + 72L));
        Module1.GetCpDevice((CpDeviceRoot*)((byte*)a + 76L)).OnUSBDisconnected -= Module1.GetUsbDisconnectHandler((UsbDisconnectHandlerRoot*)((byte*)a + 80L));
        device.OnDisconnect -= Module1.GetDisconnectHandler((DisconnectHandlerRoot*)((byte*)a + 3396L));
        device.OnPacketLengthUpdate -= Module1.GetPacketLengthHandler((PacketLengthHandlerRoot*)((byte*)a + 3400L));
        for (long i = 0; i < 16L; i += 4L)
            Module1.FreeUuid((UuidRoot*)((byte*)a + i));
        Module1.FreeAdaptorCallBacks((AdaptorCallBacksRoot*)((byte*)a + 16L));
        Module1.free(*(sbyte**)((byte*)a + 20L));
        Module1.free(*(sbyte**)((byte*)a + 3384L));
        Module1.FreeBleDevice((BleDeviceRoot*)((byte*)a + 72L));
        Module1.FreeCpDevice((CpDeviceRoot*)((byte*)a + 76L));
        Module1.FreeUsbDisconnectHandler((UsbDisconnectHandlerRoot*)((byte*)a + 80L));
        Module1.FreeSemaphore((SemaphoreRoot*)((byte*)a + 84L));
        Module1.FreeCallBackList((CallBackListRoot*)((byte*)a + 92L));
        Module1.FreeDisconnectHandler((DisconnectHandlerRoot*)((byte*)a + 3396L));
        Module1.FreePacketLengthHandler((PacketLengthHandlerRoot*)((byte*)a + 3400L));
    }

    internal static unsafe void AdaptorSetState(NoahLinkAdaptor* a, BleCommunicationAdaptorState state, sbyte* text)
    {
        Module1.AdaptorSetState(a, state, text == null ? "" : new string(text));
    }

    /// <summary>Keeps the state and its text (cut to 255 bytes) and tells the host's delegate.</summary>
    internal static unsafe void AdaptorSetState(NoahLinkAdaptor* a, BleCommunicationAdaptorState state, string text)
    {
        *(int*)((byte*)a + 96L) = (int)state;
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        int n = Math.Min(bytes.Length, 255);
        Marshal.Copy(bytes, 0, (IntPtr)((byte*)a + 100L), n);
        *((byte*)a + 100L + n) = 0;
        Module1.notify_state(*(BleCommunicationAdaptorDelegate**)((byte*)a + 3376L), a, state);
    }

    /// <summary>Writes the command byte followed by n data bytes to the send characteristic.</summary>
    internal static unsafe void AdaptorSend(NoahLinkAdaptor* a, byte cmd, byte* data, uint n, BleError* error)
    {
        *error = BleError.Failure;
        if (*(int*)((byte*)a + 96L) == (int)BleCommunicationAdaptorState.Error)
            return;
        try
        {
            ICharacteristic characteristic = Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).Services[Module1.GetUuid((UuidRoot*)a)].Characteristics[Module1.GetUuid((UuidRoot*)((byte*)a + 8L))];
            characteristic.WriteValue(Module1.command_packet(cmd, data, n));
            *error = BleError.Ok;
        }
        catch (Exception)
        {
            *error = BleError.Failure;
        }
    }

    /// <summary>Writes n bytes as one COBS frame to the V2 characteristic, in pieces of the max payload.</summary>
    internal static unsafe void AdaptorSend2(NoahLinkAdaptor* a, byte* data, uint n, BleError* error)
    {
        *error = BleError.Failure;
        if (*(int*)((byte*)a + 96L) == (int)BleCommunicationAdaptorState.Error)
            return;
        try
        {
            ICharacteristic characteristic = Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).Services[Module1.GetUuid((UuidRoot*)a)].Characteristics[Module1.GetUuid((UuidRoot*)((byte*)a + 12L))];
            foreach (byte[] piece in Module1.pieces(Module1.cobs_encode(data, n), *(int*)((byte*)a + 356L)))
                characteristic.WriteValue(piece);
            *error = BleError.Ok;
        }
        catch (Exception)
        {
            *error = BleError.Failure;
        }
    }

    /// <summary>
    /// Waits (up to 5 s per notification) until a whole COBS frame has arrived on the V2 characteristic,
    /// decodes it into data (at most n bytes) and returns its length; a USB removal ends the wait.
    /// </summary>
    internal static unsafe uint AdaptorReceive2(NoahLinkAdaptor* a, byte* data, uint n, BleError* error)
    {
        *error = BleError.Failure;
        if (*(int*)((byte*)a + 96L) == (int)BleCommunicationAdaptorState.Error)
            return 0U;
        SemaphoreSlim semaphore = Module1.GetSemaphore((SemaphoreRoot*)((byte*)a + 84L));
        byte* held = (byte*)a + 364L;
        int end = -1;
        while (end < 0)
        {
            lock (semaphore)
                for (int i = 0; i < *(int*)((byte*)a + 360L) && end < 0; i++)
                    if (held[i] == 0)
                        end = i;
            if (end < 0 && (*((sbyte*)a + 3392L) != 0 || !semaphore.Wait(5000)))
                return 0U;
        }
        cobs_t c;
        Module1.cobs_init(&c, (void*)data, n);
        uint length;
        lock (semaphore)
        {
            for (int i = 0; i < end; i++)
                Module1.cobs_dec(&c, held[i]);
            *(int*)((byte*)a + 360L) -= end + 1;
            Module1.memmove((void*)held, (void*)(held + end + 1), (uint)*(int*)((byte*)a + 360L));
            length = Module1.cobs_dec_finish(&c);
        }
        if (Module1.cobs_error(&c) == cobs_error_e.COBS_OK)
            *error = BleError.Ok;
        return length;
    }

    /// <summary>
    /// A notification: bytes of the V2 characteristic are held for AdaptorReceive2 (what does not fit is
    /// dropped), any other value goes to the host's delegate.
    /// </summary>
    internal static unsafe void AdaptorOnValue(NoahLinkAdaptor* a, IService service, ICharacteristic characteristic, byte[] value)
    {
        if (!characteristic.Uuid.Equals(Module1.GetUuid((UuidRoot*)((byte*)a + 12L))))
        {
            Module1.notify_value(*(BleCommunicationAdaptorDelegate**)((byte*)a + 3376L), a, service.Uuid.ToString(), characteristic.Uuid.ToString(), value);
            return;
        }
        SemaphoreSlim semaphore = Module1.GetSemaphore((SemaphoreRoot*)((byte*)a + 84L));
        lock (semaphore)
        {
            int count = *(int*)((byte*)a + 360L);
            int n = Math.Min(value.Length, v2_held_max - count);
            Marshal.Copy(value, 0, (IntPtr)((byte*)a + 364L + count), n);
            *(int*)((byte*)a + 360L) = count + n;
        }
        semaphore.Release();
    }

    /// <summary>Writes the identity that bonding gave into the device's identity file in the working directory.</summary>
    internal static void SaveDeviceIdentity(IBleDevice device, DeviceIdentity identity)
    {
        using (StreamWriter writer = new StreamWriter(Module1.GetIdentityFilePath(device)))
            new XmlSerializer(typeof(DeviceIdentity)).Serialize(writer, identity);
    }

    internal static unsafe UuidRoot* AllocUuid(UuidRoot* a, Uuid t)
    {
        *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(t));
        return a;
    }

    /// <summary>A malloc'ed C copy of s (free releases it).</summary>
    internal static unsafe sbyte* dup_string(string s)
    {
        IntPtr text = Marshal.StringToHGlobalAnsi(s);
        sbyte* copy = Module1._strdup((sbyte*)text);
        Marshal.FreeHGlobal(text);
        return copy;
    }
}
