/*
 * Bridges a flat, pointer-based interface to a managed BLE central that talks to an RSL10 dongle.
 * A shared manager block is built on first request, scans for peripherals and turns a discovered
 * address into an adaptor block, which callers then connect, read, write and send through. Managed
 * objects live behind GCHandle slots, stored as 32-bit ints at fixed offsets inside raw native
 * blocks. The Alloc, Set, Get and Free helpers at the bottom create, retarget, read and release
 * those slots. StartScan gives the helper a fresh, empty peripheral list, and CreateAdaptor later
 * searches that list by address. The state word at adaptor offset 100 gates the accessors that
 * return identity, name, manufacturing data or error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1
{
    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsInitialized(Rsl10Manager* a)
    {
        // The manager counts as initialized once the GCHandle slot at offset 12 targets a central
        // object. The slot must still hold a live handle, because a zeroed slot makes
        // GCHandle.FromIntPtr throw instead of returning false.
        return CentralValue((CentralRoot*)((nint)a + 12)) != null;
    }

    /// <summary>
    /// Both paths are made absolute and have trailing backslashes trimmed before an ordinal,
    /// case-insensitive compare, so a folder given with and without its final backslash, in any
    /// letter case, matches.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSamePath(string p1, string p2)
    {
        return string.Compare(Path.GetFullPath(p1).TrimEnd('\\'), Path.GetFullPath(p2).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) == 0;
    }

    internal static string GetAssemblyDirectory()
    {
        // Location is the file the assembly holding Rsl10Manager was loaded from; the result is
        // the folder containing it.
        return Path.GetDirectoryName(typeof(Rsl10Manager).Assembly.Location);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsDongleCompatible(Rsl10Manager* a)
    {
        // Returns false only when there is no central. With a central, every SystemInformation key
        // and value is printed first, and a dongle that does not yet report App Version is treated
        // as compatible.
        if (IsInitialized(a))
        {
            // SystemInformation is read once into a local, so the printing loop and the App
            // Version lookup use the same dictionary.
            IDictionary<string, string> systemInformation = GetCentral((CentralRoot*)((nint)a + 12)).SystemInformation;
            Console.WriteLine("RSL10 Dongle Information:");
            foreach (string key in systemInformation.Keys)
            {
                Console.WriteLine(key + " = " + systemInformation[key]);
            }
            // The required minimum is the Version held behind the handle at offset 0 of the
            // manager block, so that handle must be set before this check runs.
            if (systemInformation.ContainsKey("App Version"))
            {
                // The dongle must be the required version or newer. For example, dongle 1.1.9
                // against 1.2.0 fails, and 1.2.0 passes. Version throws on a string it cannot
                // parse.
                return new Version(systemInformation["App Version"]).CompareTo(GetVersion((VersionRoot*)a)) >= 0;
            }
            Console.WriteLine("RSL10 Dongle compatibility check failed, info not yet available. Returning as compatible.");
            return true;
        }
        Console.WriteLine("Central not found. RSL10Dongle not initialized.");
        return false;
    }

    internal unsafe static void StartScan(Rsl10Manager* a)
    {
        // Does nothing on an uninitialized manager. Each call replaces the helper's peripheral
        // list with a new empty one, dropping entries from any earlier scan, before the event is
        // subscribed and the scan starts.
        if (IsInitialized(a))
        {
            ManagerHelperRoot* helper = (ManagerHelperRoot*)((nint)a + 16);
            GetHelper(helper).peripheralList = new List<Tuple<global::Arendi.BleLibrary.Remote.IPeripheral, global::Arendi.BleLibrary.Utility.AdvertiseInfoList>>();
            GetHelper(helper).peripheralList.Clear();
            CentralRoot* central = (CentralRoot*)((nint)a + 12);
            // Subscribing here and unsubscribing in StopScan both read the same delegate from
            // offset 8. That shared delegate is what lets the later -= find and remove it.
            GetCentral(central).PeripheralDiscovered += GetDiscoveredHandler((PeripheralDiscoveredHandlerRoot*)((nint)a + 8));
            GetCentral(central).StartScan();
            Debug.WriteLine("Scanning ...");
        }
    }

    internal unsafe static void StopScan(Rsl10Manager* a)
    {
        if (IsInitialized(a))
        {
            SemaphoreRoot* semaphore = (SemaphoreRoot*)((nint)a + 20);
            // A new SemaphoreSlim with count 0 is stored at offset 20 before the central is told
            // to stop, so the wait below uses a semaphore that starts unsignalled.
            SetSemaphore(semaphore, new SemaphoreSlim(0));
            Debug.WriteLine("Stop scanning ...");
            CentralRoot* central = (CentralRoot*)((nint)a + 12);
            GetCentral(central).StopScan();
            // Wait(1000) blocks for at most one second. If nothing releases the semaphore it
            // returns false and the method carries on regardless, so stopping can take up to a
            // second beyond the central's own stop.
            GetSemaphore(semaphore).Wait(1000);
            // The handler is detached only after the wait, so discoveries reported during that
            // window still reach it.
            GetCentral(central).PeripheralDiscovered -= GetDiscoveredHandler((PeripheralDiscoveredHandlerRoot*)((nint)a + 8));
        }
    }

    internal unsafe static void* CreateAdaptor(Rsl10Manager* a, sbyte* uuid, BleError* error)
    {
        // Returns null without writing error when the manager is uninitialized, when the helper or
        // its list is missing, or when no listed peripheral matches. Only an incompatible dongle
        // writes error.
        if (IsInitialized(a))
        {
            if (!IsDongleCompatible(a))
            {
                *error = BleError.IncompatibleDongle;
                return null;
            }
            ManagerHelperRoot* helper = (ManagerHelperRoot*)((nint)a + 16);
            if (HelperValue(helper) != null && GetHelper(helper).peripheralList != null)
            {
                // uuid is read as a null-terminated 8-bit string and compared with == against
                // Address.ToString(). That is an ordinal, case-sensitive match, so the caller must
                // pass the address exactly as the library formats it.
                string text = new string(uuid);
                foreach (Tuple<global::Arendi.BleLibrary.Remote.IPeripheral, global::Arendi.BleLibrary.Utility.AdvertiseInfoList> found in GetHelper(helper).peripheralList)
                {
                    global::Arendi.BleLibrary.Remote.IPeripheral peripheral = found.Item1;
                    global::Arendi.BleLibrary.Utility.AdvertiseInfoList info = found.Item2;
                    // The first matching entry wins, and the method returns from inside the loop;
                    // a later entry with the same address is never reached.
                    if (!(peripheral.Address.ToString() == text))
                    {
                        continue;
                    }
                    // The adaptor block is 3420 bytes. BleCommunicationAdaptor_Delete frees it
                    // with the same size, so both numbers must change together.
                    Rsl10Adaptor* adaptor = (Rsl10Adaptor*)@new(3420u);
                    bool constructed = false;
                    Rsl10Adaptor* result;
                    try
                    {
                        // The adaptor gets the matched peripheral, its advertising info and the
                        // central's bond manager, and starts in the Disconnected state. A null
                        // allocation yields a null result without constructing anything.
                        result = (adaptor != null) ? AdaptorConstruct(adaptor, peripheral, info, GetCentral((CentralRoot*)((nint)a + 12)).BondManager, BleCommunicationAdaptorState.Disconnected) : null;
                        constructed = true;
                    }
                    finally
                    {
                        // If AdaptorConstruct throws, constructed stays false, and the raw block
                        // is freed before the exception propagates. On success the caller owns the
                        // block.
                        if (!constructed)
                        {
                            delete(adaptor, 3420u);
                        }
                    }
                    return result;
                }
            }
        }
        return null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool IsPortAvailable(Rsl10Manager* a, sbyte* portName)
    {
        // Takes a snapshot of serial port names and checks for portName with a case-insensitive
        // compare, so com3 matches COM3. A port that appears after the snapshot is not seen.
        string text = new string(portName);
        string[] portNames = SerialPort.GetPortNames();
        for (int i = 0; i < portNames.Length; i++)
        {
            if (string.Compare(portNames[i], text, ignoreCase: true) == 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Stores the negotiated rx and tx octet limits at offsets 372 and 368. It then derives the max
    /// payload at offset 376 from the MTU at offset 364 and the smaller of the two limits.
    /// </summary>
    internal unsafe static void UpdateDataLength(Rsl10Adaptor* a, int maxRxOctets, int maxTxOctets)
    {
        *(int*)((nint)a + 372) = maxRxOctets;
        *(int*)((nint)a + 368) = maxTxOctets;
        // The smaller limit bounds both directions; rx 251 and tx 27 give a dataLength of 27.
        int dataLength = ((maxRxOctets <= maxTxOctets) ? maxRxOctets : maxTxOctets);
        // packets is (MTU + 4) / dataLength as a double. With MTU 247 and dataLength 27 that is
        // 251 / 27, about 9.296.
        double packets = (*(int*)((nint)a + 364) + 4.0) / dataLength;
        // Multiplying packets back by dataLength cancels the division for any non-zero dataLength,
        // leaving MTU + 4 - 7, which is MTU - 3. MTU 247 gives 251 - 7 = 244, and Math.Round
        // absorbs floating-point drift.
        uint num = (uint)Math.Round(dataLength * packets - 4.0 - 3.0);
        *(int*)((nint)a + 376) = (int)num;
        Debug.WriteLine("MaxPayload: {0} with MTU {1} and DL {2} and packets {3}", num, *(int*)((nint)a + 364), dataLength, packets);
    }

    internal unsafe static void RegisterCharacteristicCallbacks(Rsl10Adaptor* a, global::Arendi.BleLibrary.Remote.IPeripheral device)
    {
        // A null device returns before the callback slot at offset 96 is touched, so any earlier
        // list stays in place.
        if (device == null)
        {
            Debug.WriteLine("Null adaptor");
            return;
        }
        // The slot is retargeted to a new list on each call, so callbacks built by a previous call
        // are no longer reachable through it.
        SetCallbackList((CharacteristicCallBackListRoot*)((nint)a + 96), new List<CharacteristicCallBack>());
        foreach (global::Arendi.BleLibrary.Service.IService service in device.ServiceList)
        {
            foreach (global::Arendi.BleLibrary.Service.ICharacteristic characteristic in service.Characteristics)
            {
                // Only characteristics whose Property has bit 0x10 set, across all services, get a
                // CharacteristicCallBack bound to this adaptor.
                if (((int)characteristic.Property & 0x10) != 0)
                {
                    GetCallbackList((CharacteristicCallBackListRoot*)((nint)a + 96)).Add(new CharacteristicCallBack(a, service, characteristic));
                }
            }
        }
    }

    /// <summary>
    /// Writes each service's ToString to the debug output. Under it, indented by a tab, come each
    /// characteristic's uppercase UUID and property flags. A null device only logs a message.
    /// </summary>
    internal static void LogServices(global::Arendi.BleLibrary.Remote.IPeripheral device)
    {
        if (device == null)
        {
            Debug.WriteLine("Null adaptor");
            return;
        }
        foreach (global::Arendi.BleLibrary.Service.IService item in device.ServiceList)
        {
            Debug.WriteLine(item.ToString());
            foreach (global::Arendi.BleLibrary.Service.ICharacteristic characteristic in item.Characteristics)
            {
                Debug.WriteLine("\tFound Characteristic: {0} {1}", characteristic.Uuid.ToStringUpper(), characteristic.Property.ToString());
            }
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool SupportsV2(Rsl10Adaptor* a)
    {
        // Looks up, on the peripheral at offset 28, the service whose Uuid sits behind the handle
        // at adaptor offset 0.
        global::Arendi.BleLibrary.Service.IService service = GetPeripheral((PeripheralRoot*)((nint)a + 28)).FindService(UuidValue((UuidRoot*)a));
        if (service == null)
        {
            Console.WriteLine("Unable to find service {0}", UuidValue((UuidRoot*)a).ToString());
            // A missing service also moves the adaptor into the Error state with a description.
            // From then on the Identity, Name and ManufacturingData accessors return null or 0,
            // and GetErrorDescription returns this text.
            AdaptorSetState(a, BleCommunicationAdaptorState.Error, "Unable To find service");
            return false;
        }
        // V2 support means the service exposes the characteristic whose Uuid is held at offset 12;
        // any non-null characteristic counts.
        return service.GetCharacteristic(UuidValue((UuidRoot*)((nint)a + 12))) != null;
    }

    internal unsafe static void* BleManager_GetRsl10SharedInstance(sbyte* comPort)
    {
        // Builds the process-wide manager on the first call and returns the same pointer after
        // that.
        if (sharedRsl10Manager == null)
        {
            System.ResolveEventHandler handle = null;
            // The assembly resolver is installed before the manager is built, and the resulting
            // handler is passed into ManagerConstruct.
            InstallAssemblyResolver(ref handle, "");
            // The manager block is 32 bytes, the same size passed to delete on each failure path
            // below.
            Rsl10Manager* memory = (Rsl10Manager*)@new(32u);
            bool constructed = false;
            Rsl10Manager* manager;
            try
            {
                manager = ((memory != null) ? ManagerConstruct(memory, handle, comPort) : null);
                constructed = true;
            }
            finally
            {
                // A throwing constructor leaves manager unassigned and frees the raw 32-byte block.
                if (!constructed)
                {
                    delete(memory, 32u);
                }
            }
            sharedRsl10Manager = manager;
            // A manager whose central never appeared is destroyed, freed and forgotten, and null
            // is returned. A later call then starts over rather than getting a half-built
            // instance.
            if (!IsInitialized(manager))
            {
                if (manager != null)
                {
                    ManagerDestroy(manager);
                    delete(manager, 32u);
                }
                sharedRsl10Manager = null;
            }
        }
        return sharedRsl10Manager;
    }

    internal unsafe static void BleManager_DeleteSharedInstance(void* manager)
    {
    }

    internal unsafe static void BleManager_RegisterDelegate(void* manager, BleManagerDelegate* @delegate)
    {
        ManagerRegisterDelegate((Rsl10Manager*)manager, @delegate);
    }

    internal unsafe static void BleManager_StartScan(void* manager)
    {
        StartScan((Rsl10Manager*)manager);
    }

    internal unsafe static void BleManager_StopScan(void* manager)
    {
        StopScan((Rsl10Manager*)manager);
    }

    internal unsafe static sbyte* BleCommunicationAdaptor_Identity(void* adaptor)
    {
        // In the Error state the identity is withheld and null is returned. Otherwise the char
        // pointer stored at offset 36 is returned as is, not copied.
        if (*(int*)((nint)adaptor + 100) == (int)BleCommunicationAdaptorState.Error)
        {
            return null;
        }
        return *(sbyte**)((nint)adaptor + 36);
    }

    internal unsafe static int BleCommunicationAdaptor_Rssi(void* adaptor)
    {
        return AdaptorRssi((Rsl10Adaptor*)adaptor);
    }

    internal unsafe static sbyte* BleCommunicationAdaptor_Name(void* adaptor)
    {
        // Same gate as Identity; the name pointer at offset 3412 is returned without copying.
        if (*(int*)((nint)adaptor + 100) == (int)BleCommunicationAdaptorState.Error)
        {
            return null;
        }
        return *(sbyte**)((nint)adaptor + 3412);
    }

    internal unsafe static uint BleCommunicationAdaptor_ManufacturingData(void* adaptor, byte* data, uint max_n)
    {
        uint num = max_n;
        // Copies at most max_n bytes from the inline buffer at offset 48, capped by the stored
        // length at offset 80, and returns the count copied. Stored 6 with max_n 10 copies 6;
        // stored 20 with max_n 8 copies 8.
        if (*(int*)((nint)adaptor + 100) != (int)BleCommunicationAdaptorState.Error)
        {
            uint stored = (uint)(*(int*)((nint)adaptor + 80));
            num = ((max_n <= stored) ? max_n : stored);
            memmove(data, (void*)((nint)adaptor + 48), num);
        }
        else
        {
            // In the Error state nothing is copied into data and 0 is returned.
            num = 0u;
        }
        return num;
    }

    internal unsafe static BleCommunicationAdaptorState BleCommunicationAdaptor_GetState(void* adaptor)
    {
        // Reads the state word directly with no gate, so it answers in every state, Error
        // included.
        return (BleCommunicationAdaptorState)(*(int*)((nint)adaptor + 100));
    }

    internal unsafe static sbyte* BleCommunicationAdaptor_GetErrorDescription(void* adaptor)
    {
        // The result points into the adaptor's own inline text at offset 108 and is returned only
        // while the state is Error. It stays valid only as long as the adaptor block does.
        return ((*(int*)((nint)adaptor + 100) != (int)BleCommunicationAdaptorState.Error) ? null : ((sbyte*)((nint)adaptor + 108)));
    }

    internal unsafe static void BleCommunicationAdaptor_Connect(void* adaptor)
    {
        AdaptorConnect((Rsl10Adaptor*)adaptor);
    }

    internal unsafe static void BleCommunicationAdaptor_Disconnect(void* adaptor)
    {
        AdaptorDisconnect((Rsl10Adaptor*)adaptor);
    }

    internal unsafe static uint BleCommunicationAdaptor_Read(void* adaptor, sbyte* serviceUuid, sbyte* charUuid, byte* data, uint n, BleError* error)
    {
        return AdaptorRead((Rsl10Adaptor*)adaptor, serviceUuid, charUuid, data, n, error);
    }

    internal unsafe static void BleCommunicationAdaptor_Write(void* adaptor, sbyte* serviceUuid, sbyte* charUuid, byte* data, uint n, BleError* error)
    {
        AdaptorWrite((Rsl10Adaptor*)adaptor, serviceUuid, charUuid, data, n, error);
    }

    internal unsafe static void BleCommunicationAdaptor_Receive(void* adaptor, byte* data, uint n, BleError* error)
    {
        AdaptorReceive((Rsl10Adaptor*)adaptor, data, n, error);
    }

    internal unsafe static void BleCommunicationAdaptor_Send(void* adaptor, byte cmd, byte* data, uint n, BleError* error)
    {
        AdaptorSend((Rsl10Adaptor*)adaptor, cmd, data, n, error);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal unsafe static bool BleCommunicationAdaptor_SupportV2(void* adaptor)
    {
        return SupportsV2((Rsl10Adaptor*)adaptor);
    }

    internal unsafe static uint BleCommunicationAdaptor_Send2MTU(void* adaptor)
    {
        // Returns the fixed 1020 for every adaptor without reading it.
        return 1020u;
    }

    internal unsafe static uint BleCommunicationAdaptor_Receive2(void* adaptor, byte* data, uint n, BleError* error)
    {
        return AdaptorReceive2((Rsl10Adaptor*)adaptor, data, n, error);
    }

    internal unsafe static void BleCommunicationAdaptor_Send2(void* adaptor, byte* data, uint n, BleError* error)
    {
        AdaptorSend2((Rsl10Adaptor*)adaptor, data, n, error);
    }

    /// <summary>
    /// Stores the raw delegate pointer at offset 3404 without copying, and a later call replaces
    /// it. The delegate must stay alive for as long as the adaptor may call it.
    /// </summary>
    internal unsafe static void BleCommunicationAdaptor_RegisterDelegate(void* adaptor, BleCommunicationAdaptorDelegate* @delegate)
    {
        *(BleCommunicationAdaptorDelegate**)((nint)adaptor + 3404) = @delegate;
    }

    internal unsafe static void BleCommunicationAdaptor_Delete(void* adaptor)
    {
        // A null pointer is ignored. AdaptorDestroy runs before the 3420-byte block is released,
        // so teardown can still read the adaptor's fields; the pointer must not be used
        // afterwards.
        if (adaptor != null)
        {
            AdaptorDestroy((Rsl10Adaptor*)adaptor);
            delete(adaptor, 3420u);
        }
    }

    [SecuritySafeCritical]
    internal unsafe static ResolveEventHandler GetResolveHandler(ResolveEventHandlerRoot* a)
    {
        // The slot holds a GCHandle pointer as a 32-bit int. Each Get rebuilds the handle and
        // casts its target, which throws InvalidCastException for a target of another type and
        // InvalidOperationException when the slot is 0. A null target comes back as null.
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (ResolveEventHandler)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static ResolveEventHandlerRoot* SetResolveHandler(ResolveEventHandlerRoot* a, ResolveEventHandler t)
    {
        // Retargets the existing handle in place rather than allocating a new one. The slot value
        // stays the same, and the old target becomes collectable if nothing else holds it.
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        gcHandle.Target = t;
        return a;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeResolveHandler(ResolveEventHandlerRoot* a)
    {
        // Releases the handle and zeroes the slot. Get, Set or a second Free then throw until
        // Alloc runs again.
        GCHandle.FromIntPtr(new IntPtr(*(int*)a)).Free();
        *(int*)a = 0;
    }

    /// <summary>
    /// Allocates a normal handle with a null target and stores it in the slot, overwriting whatever
    /// was there. A slot must be freed before it is allocated again, or its old handle is never
    /// released.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static ResolveEventHandlerRoot* AllocResolveHandler(ResolveEventHandlerRoot* a)
    {
        *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return a;
    }

    [SecuritySafeCritical]
    internal unsafe static ManagerHelper GetHelper(ManagerHelperRoot* a)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (ManagerHelper)gcHandle.Target;
    }

    /// <summary>
    /// Performs the same read as GetHelper; CreateAdaptor uses this form for its null test on the
    /// helper.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static ManagerHelper HelperValue(ManagerHelperRoot* a)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (ManagerHelper)gcHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static ManagerHelperRoot* SetHelper(ManagerHelperRoot* a, ManagerHelper t)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        gcHandle.Target = t;
        return a;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeHelper(ManagerHelperRoot* a)
    {
        GCHandle.FromIntPtr(new IntPtr(*(int*)a)).Free();
        *(int*)a = 0;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static ManagerHelperRoot* AllocHelper(ManagerHelperRoot* a)
    {
        *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return a;
    }

    [SecuritySafeCritical]
    internal unsafe static global::Arendi.BleLibrary.Local.ICentral GetCentral(CentralRoot* a)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (global::Arendi.BleLibrary.Local.ICentral)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal unsafe static global::Arendi.BleLibrary.Local.ICentral CentralValue(CentralRoot* a)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (global::Arendi.BleLibrary.Local.ICentral)gcHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static CentralRoot* SetCentral(CentralRoot* a, global::Arendi.BleLibrary.Local.ICentral t)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        gcHandle.Target = t;
        return a;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeCentral(CentralRoot* a)
    {
        GCHandle.FromIntPtr(new IntPtr(*(int*)a)).Free();
        *(int*)a = 0;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static CentralRoot* AllocCentral(CentralRoot* a)
    {
        *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return a;
    }

    /// <summary>
    /// The handler stored here is the delegate that StartScan adds to, and StopScan removes from,
    /// the central's PeripheralDiscovered event.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static EventHandler<global::Arendi.BleLibrary.Local.PeripheralDiscoveredEventArgs> GetDiscoveredHandler(PeripheralDiscoveredHandlerRoot* a)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (EventHandler<global::Arendi.BleLibrary.Local.PeripheralDiscoveredEventArgs>)gcHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static PeripheralDiscoveredHandlerRoot* SetDiscoveredHandler(PeripheralDiscoveredHandlerRoot* a, EventHandler<global::Arendi.BleLibrary.Local.PeripheralDiscoveredEventArgs> t)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        gcHandle.Target = t;
        return a;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeDiscoveredHandler(PeripheralDiscoveredHandlerRoot* a)
    {
        GCHandle.FromIntPtr(new IntPtr(*(int*)a)).Free();
        *(int*)a = 0;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static PeripheralDiscoveredHandlerRoot* AllocDiscoveredHandler(PeripheralDiscoveredHandlerRoot* a)
    {
        *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return a;
    }

    /// <summary>
    /// Yields the minimum dongle version that IsDongleCompatible compares against. A null target
    /// would make CompareTo return 1, so any parseable dongle version would pass.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static Version GetVersion(VersionRoot* a)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (Version)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeVersion(VersionRoot* a)
    {
        GCHandle.FromIntPtr(new IntPtr(*(int*)a)).Free();
        *(int*)a = 0;
    }

    /// <summary>
    /// Handler slots for data-length and ATT MTU changes follow the same Alloc, Set, Get and Free
    /// pattern as the handles above.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static EventHandler<global::Arendi.BleLibrary.Remote.DataLengthChangedEventArgs> GetDataLengthHandler(DataLengthChangedHandlerRoot* a)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (EventHandler<global::Arendi.BleLibrary.Remote.DataLengthChangedEventArgs>)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static DataLengthChangedHandlerRoot* SetDataLengthHandler(DataLengthChangedHandlerRoot* a, EventHandler<global::Arendi.BleLibrary.Remote.DataLengthChangedEventArgs> t)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        gcHandle.Target = t;
        return a;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeDataLengthHandler(DataLengthChangedHandlerRoot* a)
    {
        GCHandle.FromIntPtr(new IntPtr(*(int*)a)).Free();
        *(int*)a = 0;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static DataLengthChangedHandlerRoot* AllocDataLengthHandler(DataLengthChangedHandlerRoot* a)
    {
        *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return a;
    }

    [SecuritySafeCritical]
    internal unsafe static EventHandler<global::Arendi.BleLibrary.Remote.AttMtuChangedEventArgs> GetAttMtuHandler(AttMtuChangedHandlerRoot* a)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (EventHandler<global::Arendi.BleLibrary.Remote.AttMtuChangedEventArgs>)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static AttMtuChangedHandlerRoot* SetAttMtuHandler(AttMtuChangedHandlerRoot* a, EventHandler<global::Arendi.BleLibrary.Remote.AttMtuChangedEventArgs> t)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        gcHandle.Target = t;
        return a;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeAttMtuHandler(AttMtuChangedHandlerRoot* a)
    {
        GCHandle.FromIntPtr(new IntPtr(*(int*)a)).Free();
        *(int*)a = 0;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static AttMtuChangedHandlerRoot* AllocAttMtuHandler(AttMtuChangedHandlerRoot* a)
    {
        *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return a;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeObjectHandle(ObjectRoot* a)
    {
        GCHandle.FromIntPtr(new IntPtr(*(int*)a)).Free();
        *(int*)a = 0;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static ObjectRoot* AllocObjectHandle(ObjectRoot* a)
    {
        *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return a;
    }

    /// <summary>
    /// The target is the list that RegisterCharacteristicCallbacks replaces and fills on each call.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static List<CharacteristicCallBack> GetCallbackList(CharacteristicCallBackListRoot* a)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (List<CharacteristicCallBack>)gcHandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static CharacteristicCallBackListRoot* SetCallbackList(CharacteristicCallBackListRoot* a, List<CharacteristicCallBack> t)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        gcHandle.Target = t;
        return a;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeCallbackList(CharacteristicCallBackListRoot* a)
    {
        GCHandle.FromIntPtr(new IntPtr(*(int*)a)).Free();
        *(int*)a = 0;
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static CharacteristicCallBackListRoot* AllocCallbackList(CharacteristicCallBackListRoot* a)
    {
        *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return a;
    }

    /// <summary>
    /// The bond manager slot has Set, Free and Alloc here but no Get, and follows the same in-place
    /// retargeting rule.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static BondManagerRoot* SetBondManager(BondManagerRoot* a, global::Arendi.BleLibrary.Local.IBondManager t)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        gcHandle.Target = t;
        return a;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeBondManager(BondManagerRoot* a)
    {
        GCHandle.FromIntPtr(new IntPtr(*(int*)a)).Free();
        *(int*)a = 0;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static BondManagerRoot* AllocBondManager(BondManagerRoot* a)
    {
        *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return a;
    }

    /// <summary>
    /// SupportsV2 reaches the adaptor's peripheral through this, at offset 28.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static global::Arendi.BleLibrary.Remote.IPeripheral GetPeripheral(PeripheralRoot* a)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (global::Arendi.BleLibrary.Remote.IPeripheral)gcHandle.Target;
    }

    [SecuritySafeCritical]
    internal unsafe static global::Arendi.BleLibrary.Remote.IPeripheral PeripheralValue(PeripheralRoot* a)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (global::Arendi.BleLibrary.Remote.IPeripheral)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static PeripheralRoot* SetPeripheral(PeripheralRoot* a, global::Arendi.BleLibrary.Remote.IPeripheral t)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        gcHandle.Target = t;
        return a;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreePeripheral(PeripheralRoot* a)
    {
        GCHandle.FromIntPtr(new IntPtr(*(int*)a)).Free();
        *(int*)a = 0;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static PeripheralRoot* AllocPeripheral(PeripheralRoot* a)
    {
        *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return a;
    }

    /// <summary>
    /// The string slot follows the same pattern; a null target returns null from the cast.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static string GetString(StringRoot* a)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (string)gcHandle.Target;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static StringRoot* SetString(StringRoot* a, string t)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        gcHandle.Target = t;
        return a;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void FreeString(StringRoot* a)
    {
        GCHandle.FromIntPtr(new IntPtr(*(int*)a)).Free();
        *(int*)a = 0;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static StringRoot* AllocString(StringRoot* a)
    {
        *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return a;
    }

    /// <summary>
    /// SupportsV2 reads both the service Uuid at offset 0 and the characteristic Uuid at offset 12
    /// through this.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static Arendi.BleLibrary.Uuid UuidValue(UuidRoot* a)
    {
        GCHandle gcHandle = GCHandle.FromIntPtr(new IntPtr(*(int*)a));
        return (Arendi.BleLibrary.Uuid)gcHandle.Target;
    }

    /// <summary>
    /// Resets the state block for a new buffer. It stores the buf pointer at offset 0 and its size
    /// n at 24, and sets the error at 20 to COBS_OK, the int at 12 to 0, the int at 8 to 1 and the
    /// byte at 16 to 0. Only the pointer is kept, so buf must stay valid while c is in use.
    /// </summary>
    internal unsafe static void cobs_init(cobs_t* c, void* buf, uint n)
    {
        *(void**)c = buf;
        *(int*)((nint)c + 24) = (int)n;
        *(cobs_error_e*)((nint)c + 20) = cobs_error_e.COBS_OK;
        *(int*)((nint)c + 12) = 0;
        *(int*)((nint)c + 8) = 1;
        *(sbyte*)((nint)c + 16) = 0;
    }
}
