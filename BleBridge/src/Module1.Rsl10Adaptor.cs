// RSL10 part of Module1: its native blocks and their types, manager and adaptor set-up and teardown, connect and the adaptor calls, beside the entry points in Module1.Rsl10.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Arendi.BleLibrary;
using Arendi.BleLibrary.Local;
using Arendi.BleLibrary.Remote;
using Arendi.BleLibrary.Service;
using Arendi.BleLibrary.Utility;

/// <summary>
/// The RSL10 manager (native block): +0 required dongle version, +4 assembly resolver, +8 discovery handler,
/// +12 central, +16 helper, +20 semaphore (GCHandle slots of 4 bytes), +24 host's manager delegate (pointer).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct Rsl10Manager { }

/// <summary>
/// The RSL10 adaptor (native block). GCHandle slots: +0 service, +4 response, +8 command, +12 V2 characteristic UUIDs,
/// +16 MTU handler, +20 data length handler, +24 bond manager, +28 peripheral, +96 callback list. Values: +36 identity
/// (pointer), +48 maker data (32 bytes, length at +80), +100 state, +108 error text, +364 MTU, +368 max tx, +372 max rx,
/// +376 max payload, +3404 host's delegate (pointer), +3412 name (pointer).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 3420)]
internal struct Rsl10Adaptor { }

/// <summary>
/// What the manager calls back into its host, filled by the host: a value of its own handed back on each call and a
/// function pointer (Marshal.GetFunctionPointerForDelegate) for each device a scan finds. A zero pointer is skipped.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct BleManagerDelegate
{
    public IntPtr context;
    public IntPtr on_device_found;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void device_found_fn(IntPtr context, sbyte* address, sbyte* name);
}

internal struct VersionRoot { int handle; }
internal struct ResolveEventHandlerRoot { int handle; }
internal struct PeripheralDiscoveredHandlerRoot { int handle; }
internal struct CentralRoot { int handle; }
internal struct ManagerHelperRoot { int handle; }
internal struct AttMtuChangedHandlerRoot { int handle; }
internal struct DataLengthChangedHandlerRoot { int handle; }
internal struct BondManagerRoot { int handle; }
internal struct PeripheralRoot { int handle; }
internal struct CharacteristicCallBackListRoot { int handle; }
internal struct ObjectRoot { int handle; }
internal struct StringRoot { int handle; }

/// <summary>Managed side of the RSL10 manager: keeps what a scan finds and tells the host's manager delegate.</summary>
internal unsafe class ManagerHelper
{
    public List<Tuple<IPeripheral, AdvertiseInfoList>> peripheralList;
    readonly Rsl10Manager* manager;

    public ManagerHelper(Rsl10Manager* manager) { this.manager = manager; }

    /// <summary>Adds the found peripheral to the list and tells the host its address and advertised name.</summary>
    public void on_peripheral_discovered(object sender, PeripheralDiscoveredEventArgs e)
    {
        peripheralList.Add(Tuple.Create(e.Peripheral, e.AdvertiseInfo));
        BleManagerDelegate* d = *(BleManagerDelegate**)((nint)manager + 24);
        if (d == null || d->on_device_found == IntPtr.Zero)
            return;
        fixed (byte* address = Module1.Ansi(e.Peripheral.Address), name = Module1.Ansi(Module1.AdvertisedName(e.AdvertiseInfo)))
            Marshal.GetDelegateForFunctionPointer<BleManagerDelegate.device_found_fn>(d->on_device_found)(d->context, (sbyte*)address, (sbyte*)name);
    }
}

/// <summary>RSL10 part: the peripheral's MTU and data length events, passed on to UpdateDataLength.</summary>
internal unsafe partial class AdaptorCallBacks
{
    readonly Rsl10Adaptor* rsl10;

    public AdaptorCallBacks(Rsl10Adaptor* a) { rsl10 = a; }

    public void on_att_mtu_changed(object sender, AttMtuChangedEventArgs e)
    {
        *(int*)((nint)rsl10 + 364) = e.Mtu;
        Module1.UpdateDataLength(rsl10, *(int*)((nint)rsl10 + 372), *(int*)((nint)rsl10 + 368));
    }

    public void on_data_length_changed(object sender, DataLengthChangedEventArgs e)
    {
        Module1.UpdateDataLength(rsl10, e.MaxRxOctets, e.MaxTxOctets);
    }
}

/// <summary>RSL10 part: hands each notification of a characteristic to the host's adaptor delegate.</summary>
internal unsafe partial class CharacteristicCallBack
{
    readonly Rsl10Adaptor* rsl10;
    readonly string rsl10_service, rsl10_characteristic;

    public CharacteristicCallBack(Rsl10Adaptor* a, IService service, ICharacteristic characteristic)
    {
        rsl10 = a;
        rsl10_service = service.Uuid.ToString();
        rsl10_characteristic = characteristic.Uuid.ToString();
        characteristic.ValueUpdated += on_rsl10_value;
    }

    void on_rsl10_value(object sender, ValueUpdatedEventArgs e)
    {
        Module1.notify_value(*(BleCommunicationAdaptorDelegate**)((nint)rsl10 + 3404), rsl10, rsl10_service, rsl10_characteristic, e.Value);
    }
}

internal partial class Module1
{
    /// <summary>The RSL10 shared manager, made by BleManager_GetRsl10SharedInstance.</summary>
    internal unsafe static void* sharedRsl10Manager;

    /// <summary>The hearing aid's service and its response, command and V2 characteristics (adaptor +0..+12).</summary>
    static readonly string[] Rsl10Uuids = { "32b21b6c-5f81-4820-91e3-56f01522c37a", "62375654-1a7a-4701-9346-dfd02b69835a",
        "4628e4ff-830d-4652-9852-f126fda2d1fa", "929693cd-a16d-4fd9-b548-d761ef77e634" };

    /// <summary>The text as 0-terminated ANSI bytes.</summary>
    internal static byte[] Ansi(string s) { return Encoding.ASCII.GetBytes(s + "\0"); }

    /// <summary>The complete local name in the advertising, or "" without one.</summary>
    internal static string AdvertisedName(AdvertiseInfoList info)
    {
        AdvertiseInfo name = info.FirstOrDefault(i => i.Type == AdvertiseType.CompleteLocalName);
        return name == null ? "" : Encoding.ASCII.GetString(name.Data);
    }

    static int NewHandle(object target) { return (int)GCHandle.ToIntPtr(GCHandle.Alloc(target)); }

    internal unsafe static IBondManager GetBondManager(BondManagerRoot* a)
    {
        return (IBondManager)GCHandle.FromIntPtr(new IntPtr(*(int*)a)).Target;
    }

    /// <summary>
    /// Builds the manager: the dongle must be newer than 1.2.0; the central is opened only on a COM port the
    /// machine lists, so on another the manager stays uninitialized.
    /// </summary>
    internal unsafe static Rsl10Manager* ManagerConstruct(Rsl10Manager* a, ResolveEventHandler resolver, sbyte* comPort)
    {
        *(int*)a = NewHandle(new Version(1, 2, 0));
        SetResolveHandler(AllocResolveHandler((ResolveEventHandlerRoot*)((nint)a + 4)), resolver);
        ManagerHelper helper = new ManagerHelper(a);
        SetHelper(AllocHelper((ManagerHelperRoot*)((nint)a + 16)), helper);
        SetDiscoveredHandler(AllocDiscoveredHandler((PeripheralDiscoveredHandlerRoot*)((nint)a + 8)), helper.on_peripheral_discovered);
        AllocSemaphore((SemaphoreRoot*)((nint)a + 20));
        *(BleManagerDelegate**)((nint)a + 24) = null;
        AllocCentral((CentralRoot*)((nint)a + 12));
        if (IsPortAvailable(a, comPort))
            SetCentral((CentralRoot*)((nint)a + 12), new Central(new string(comPort)));
        else
            Console.WriteLine("RSL10 port {0} not available", new string(comPort));
        return a;
    }

    /// <summary>Tears the manager down: removes its assembly resolver and frees its handles.</summary>
    internal unsafe static void ManagerDestroy(Rsl10Manager* a)
    {
        AppDomain.CurrentDomain.AssemblyResolve -= GetResolveHandler((ResolveEventHandlerRoot*)((nint)a + 4));
        FreeCentral((CentralRoot*)((nint)a + 12));
        FreeSemaphore((SemaphoreRoot*)((nint)a + 20));
        FreeDiscoveredHandler((PeripheralDiscoveredHandlerRoot*)((nint)a + 8));
        FreeHelper((ManagerHelperRoot*)((nint)a + 16));
        FreeResolveHandler((ResolveEventHandlerRoot*)((nint)a + 4));
        FreeVersion((VersionRoot*)a);
    }

    /// <summary>Keeps the host's manager delegate; the host owns it.</summary>
    internal unsafe static void ManagerRegisterDelegate(Rsl10Manager* a, BleManagerDelegate* @delegate)
    {
        *(BleManagerDelegate**)((nint)a + 24) = @delegate;
    }

    /// <summary>
    /// Builds an adaptor for a scanned peripheral: identity (its address), name and maker data from its advertising,
    /// the bond manager, the MTU and data length handlers, and the BLE defaults (MTU 23, data length 27).
    /// </summary>
    internal unsafe static Rsl10Adaptor* AdaptorConstruct(Rsl10Adaptor* a, IPeripheral peripheral, AdvertiseInfoList info, IBondManager bondManager, BleCommunicationAdaptorState state)
    {
        for (int i = 0; i < 4; i++)
            *(int*)((nint)a + 4 * i) = NewHandle(new Uuid(Rsl10Uuids[i]));
        AdaptorCallBacks callBacks = new AdaptorCallBacks(a);
        SetAttMtuHandler(AllocAttMtuHandler((AttMtuChangedHandlerRoot*)((nint)a + 16)), callBacks.on_att_mtu_changed);
        SetDataLengthHandler(AllocDataLengthHandler((DataLengthChangedHandlerRoot*)((nint)a + 20)), callBacks.on_data_length_changed);
        SetBondManager(AllocBondManager((BondManagerRoot*)((nint)a + 24)), bondManager);
        SetPeripheral(AllocPeripheral((PeripheralRoot*)((nint)a + 28)), peripheral);
        AllocCallbackList((CharacteristicCallBackListRoot*)((nint)a + 96));
        peripheral.AttMtuChanged += GetAttMtuHandler((AttMtuChangedHandlerRoot*)((nint)a + 16));
        peripheral.DataLengthChanged += GetDataLengthHandler((DataLengthChangedHandlerRoot*)((nint)a + 20));
        *(sbyte**)((nint)a + 36) = dup_string(peripheral.Address);
        *(sbyte**)((nint)a + 3412) = dup_string(AdvertisedName(info));
        byte[] maker = info.FirstOrDefault(i => i.Type == AdvertiseType.ManufacturerSpecificData)?.Data ?? new byte[0];
        *(int*)((nint)a + 80) = Math.Min(maker.Length, 32);
        Marshal.Copy(maker, 0, (IntPtr)((nint)a + 48), *(int*)((nint)a + 80));
        *(BleCommunicationAdaptorDelegate**)((nint)a + 3404) = null;
        *(int*)((nint)a + 100) = (int)state;
        *(sbyte*)((nint)a + 108) = 0;
        *(int*)((nint)a + 364) = 23;
        UpdateDataLength(a, 27, 27);
        return a;
    }

    /// <summary>Tears the adaptor down: unhooks its handlers from the peripheral and frees its handles and strings.</summary>
    internal unsafe static void AdaptorDestroy(Rsl10Adaptor* a)
    {
        IPeripheral peripheral = GetPeripheral((PeripheralRoot*)((nint)a + 28));
        peripheral.AttMtuChanged -= GetAttMtuHandler((AttMtuChangedHandlerRoot*)((nint)a + 16));
        peripheral.DataLengthChanged -= GetDataLengthHandler((DataLengthChangedHandlerRoot*)((nint)a + 20));
        for (int i = 0; i < 4; i++)
            FreeUuid((UuidRoot*)((nint)a + 4 * i));
        FreeAttMtuHandler((AttMtuChangedHandlerRoot*)((nint)a + 16));
        FreeDataLengthHandler((DataLengthChangedHandlerRoot*)((nint)a + 20));
        FreeBondManager((BondManagerRoot*)((nint)a + 24));
        FreePeripheral((PeripheralRoot*)((nint)a + 28));
        FreeCallbackList((CharacteristicCallBackListRoot*)((nint)a + 96));
        free(*(sbyte**)((nint)a + 36));
        free(*(sbyte**)((nint)a + 3412));
    }

    /// <summary>Sets the state (and the error text, when given) and tells the host's delegate.</summary>
    internal unsafe static void AdaptorSetState(Rsl10Adaptor* a, BleCommunicationAdaptorState state, string text)
    {
        *(int*)((nint)a + 100) = (int)state;
        if (text != null)
        {
            byte[] bytes = Ansi(text.Length > 255 ? text.Substring(0, 255) : text);
            Marshal.Copy(bytes, 0, (IntPtr)((nint)a + 108), bytes.Length);
        }
        notify_state(*(BleCommunicationAdaptorDelegate**)((nint)a + 3404), a, state);
    }

    internal unsafe static int AdaptorRssi(Rsl10Adaptor* a)
    {
        return *(int*)((nint)a + 100) == (int)BleCommunicationAdaptorState.Error ? 0 : GetPeripheral((PeripheralRoot*)((nint)a + 28)).Rssi;
    }

    /// <summary>
    /// Connects, bonds, negotiates MTU 247 and data length 251 (their events set the max payload), discovers the
    /// services and registers the notify callbacks. Any failure turns the state to Error.
    /// </summary>
    internal unsafe static void AdaptorConnect(Rsl10Adaptor* a)
    {
        AdaptorSetState(a, BleCommunicationAdaptorState.Connecting, null);
        IPeripheral peripheral = GetPeripheral((PeripheralRoot*)((nint)a + 28));
        Console.WriteLine("RSL10-Connecting to device ...");
        try
        {
            peripheral.Connect();
            GetBondManager((BondManagerRoot*)((nint)a + 24)).Bond(peripheral);
            peripheral.RequestAttMtu(247);
            peripheral.RequestDataLength(251);
            peripheral.DiscoverServices();
            LogServices(peripheral);
            RegisterCharacteristicCallbacks(a, peripheral);
            AdaptorSetState(a, BleCommunicationAdaptorState.Connected, null);
        }
        catch (Exception ex)
        {
            AdaptorSetState(a, BleCommunicationAdaptorState.Error, ex.Message);
        }
    }

    internal unsafe static void AdaptorDisconnect(Rsl10Adaptor* a)
    {
        AdaptorSetState(a, BleCommunicationAdaptorState.Disconnecting, null);
        try
        {
            GetPeripheral((PeripheralRoot*)((nint)a + 28)).Disconnect();
            AdaptorSetState(a, BleCommunicationAdaptorState.Disconnected, null);
        }
        catch (Exception ex)
        {
            AdaptorSetState(a, BleCommunicationAdaptorState.Error, ex.Message);
        }
    }

    /// <summary>
    /// The characteristic of the given UUIDs, or null. Sets error to Failure in the Error state or for a missing service,
    /// to CharacteristicNotFound for a missing characteristic; a malformed UUID throws.
    /// </summary>
    static unsafe ICharacteristic FindCharacteristic(Rsl10Adaptor* a, sbyte* serviceUuid, sbyte* charUuid, BleError* error)
    {
        *error = BleError.Failure;
        if (*(int*)((nint)a + 100) == (int)BleCommunicationAdaptorState.Error)
            return null;
        IService service = GetPeripheral((PeripheralRoot*)((nint)a + 28)).FindService(new Uuid(new string(serviceUuid)));
        ICharacteristic characteristic = service?.GetCharacteristic(new Uuid(new string(charUuid)));
        if (service != null && characteristic == null)
            *error = BleError.CharacteristicNotFound;
        return characteristic;
    }

    /// <summary>The hearing aid's characteristic whose UUID is in the adaptor at the offset (+4, +8 or +12).</summary>
    static unsafe ICharacteristic HaCharacteristic(Rsl10Adaptor* a, int offset)
    {
        return GetPeripheral((PeripheralRoot*)((nint)a + 28)).FindService(UuidValue((UuidRoot*)a)).GetCharacteristic(UuidValue((UuidRoot*)((nint)a + offset)));
    }

    /// <summary>Writes the bytes in pieces of at most the max payload.</summary>
    static unsafe void WritePieces(Rsl10Adaptor* a, ICharacteristic characteristic, byte[] bytes)
    {
        foreach (byte[] piece in pieces(bytes, *(int*)((nint)a + 376)))
            characteristic.Write(piece);
    }

    /// <summary>Reads a characteristic; copies at most n bytes and returns how many.</summary>
    internal unsafe static uint AdaptorRead(Rsl10Adaptor* a, sbyte* serviceUuid, sbyte* charUuid, byte* data, uint n, BleError* error)
    {
        try
        {
            ICharacteristic characteristic = FindCharacteristic(a, serviceUuid, charUuid, error);
            if (characteristic == null)
                return 0u;
            byte[] value = characteristic.Read();
            int num = (int)Math.Min((uint)value.Length, n);
            Marshal.Copy(value, 0, (IntPtr)data, num);
            *error = BleError.Ok;
            return (uint)num;
        }
        catch (Exception)
        {
            *error = BleError.Failure;
            return 0u;
        }
    }

    internal unsafe static void AdaptorWrite(Rsl10Adaptor* a, sbyte* serviceUuid, sbyte* charUuid, byte* data, uint n, BleError* error)
    {
        try
        {
            ICharacteristic characteristic = FindCharacteristic(a, serviceUuid, charUuid, error);
            if (characteristic == null)
                return;
            byte[] bytes = new byte[n];
            Marshal.Copy((IntPtr)data, bytes, 0, (int)n);
            characteristic.Write(bytes);
            *error = BleError.Ok;
        }
        catch (Exception)
        {
            *error = BleError.Failure;
        }
    }

    /// <summary>
    /// Reads the response characteristic until n bytes are filled; surplus bytes of the last read are dropped. An
    /// empty read turns the state to Error.
    /// </summary>
    internal unsafe static void AdaptorReceive(Rsl10Adaptor* a, byte* data, uint n, BleError* error)
    {
        *error = BleError.Failure;
        if (*(int*)((nint)a + 100) == (int)BleCommunicationAdaptorState.Error)
            return;
        try
        {
            ICharacteristic characteristic = HaCharacteristic(a, 4);
            while (n > 0u)
            {
                byte[] value = characteristic.Read();
                if (value.Length == 0)
                {
                    AdaptorSetState(a, BleCommunicationAdaptorState.Error, "0 length cmd_recv length");
                    return;
                }
                for (int i = 0; i < value.Length && n > 0u; i++, n--)
                    *data++ = value[i];
            }
            *error = BleError.Ok;
        }
        catch (Exception)
        {
            *error = BleError.Failure;
        }
    }

    /// <summary>Writes the command byte and its n data bytes to the command characteristic.</summary>
    internal unsafe static void AdaptorSend(Rsl10Adaptor* a, byte cmd, byte* data, uint n, BleError* error)
    {
        *error = BleError.Failure;
        if (*(int*)((nint)a + 100) == (int)BleCommunicationAdaptorState.Error)
            return;
        try
        {
            WritePieces(a, HaCharacteristic(a, 8), command_packet(cmd, data, n));
            *error = BleError.Ok;
        }
        catch (Exception)
        {
            *error = BleError.Failure;
        }
    }

    /// <summary>
    /// Reads the V2 characteristic until a frame's 0 delimiter and decodes it into data (at most n bytes); returns
    /// its length. Bytes after the delimiter are dropped. An empty read turns the state to Error.
    /// </summary>
    internal unsafe static uint AdaptorReceive2(Rsl10Adaptor* a, byte* data, uint n, BleError* error)
    {
        *error = BleError.Failure;
        if (*(int*)((nint)a + 100) == (int)BleCommunicationAdaptorState.Error)
            return 0u;
        try
        {
            ICharacteristic characteristic = HaCharacteristic(a, 12);
            cobs_t cobs;
            cobs_init(&cobs, data, n);
            while (true)
            {
                byte[] value = characteristic.Read();
                if (value.Length == 0)
                {
                    AdaptorSetState(a, BleCommunicationAdaptorState.Error, "0 length receive2 length");
                    return 0u;
                }
                foreach (byte b in value)
                {
                    if (b != 0)
                    {
                        cobs_dec(&cobs, b);
                        continue;
                    }
                    uint length = cobs_dec_finish(&cobs);
                    if (cobs_error(&cobs) == cobs_error_e.COBS_OK)
                        *error = BleError.Ok;
                    return length;
                }
            }
        }
        catch (Exception)
        {
            *error = BleError.Failure;
            return 0u;
        }
    }

    /// <summary>Sends n bytes as one COBS frame on the V2 characteristic.</summary>
    internal unsafe static void AdaptorSend2(Rsl10Adaptor* a, byte* data, uint n, BleError* error)
    {
        *error = BleError.Failure;
        if (*(int*)((nint)a + 100) == (int)BleCommunicationAdaptorState.Error)
            return;
        try
        {
            WritePieces(a, HaCharacteristic(a, 12), cobs_encode(data, n));
            *error = BleError.Ok;
        }
        catch (Exception)
        {
            *error = BleError.Failure;
        }
    }
}
