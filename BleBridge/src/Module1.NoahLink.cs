/*
 * Maps a pointer-based BLE communication API onto a managed BLE device SDK. The
 * BleNoahLinkManager_ and BleNoahLinkCommunicationAdaptor_ functions cast opaque void* handles to
 * Manager or NoahLinkAdaptor blocks and forward to the Manager* and Adaptor* methods. Those blocks
 * are raw malloc'd memory with fields at fixed byte offsets, and managed objects are reached
 * through int-sized GCHandle slots, each type having its own Alloc/Set/Get/Free helpers. A caller
 * gets the lazily created shared manager, scans, creates an adaptor for a scanned address,
 * connects, reads, writes or receives, and finally deletes the adaptor. Several adaptor calls
 * return early while the state int at offset 96 equals Error.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Diagnostics;
using System.Collections.Generic;
using Nibelung.Domain;
using Nibelung.CPD;
using Nibelung.CPD.GATT;
using Nibelung.CPD.Device;
using Nibelung.CPD.Exceptions;
using System.Threading;
using NLog;
using NLog.Config;



internal partial class Module1
{
    [DllImport("msvcrt.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void free(void* p0);


    /// <summary>
    /// Also bound to free. With Cdecl the caller pops the arguments, so the extra size argument is
    /// passed but free ignores it; callers still pass the size they allocated (3408 or 24).
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void delete(void* p0, uint p1);


    /// <summary>
    /// Single-argument variant of the same free binding.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "free", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void delete(void* p0);


    /// <summary>
    /// Duplicates a null-terminated byte string into a new malloc'd block, which must later be
    /// released with free.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "_strdup", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe sbyte* _strdup(sbyte* p0);


    /// <summary>
    /// Bound to malloc, so the returned memory is uninitialized and is null when allocation fails;
    /// the construct functions must set every field they rely on.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "malloc", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void* @new(uint p0);


    /// <summary>
    /// memmove copies p2 bytes and handles overlapping ranges; it is used to copy manufacturing
    /// data out of the adaptor block.
    /// </summary>
    [DllImport("msvcrt.dll", EntryPoint = "memmove", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static unsafe void* memmove(void* p0, void* p1, uint p2);


    /// <summary>
    /// Win32 Sleep, taking a duration in milliseconds.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "Sleep", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static void Sleep(uint p0);


    /// <summary>
    /// Connects the adaptor's BLE device, bonding on first use, then sets up MTU, payload size,
    /// packet length and the list of notify/indicate callbacks. CPDException failures are retried;
    /// other exceptions leave this method.
    /// </summary>
    internal static unsafe void AdaptorConnect(NoahLinkAdaptor* a)
    {
      // Puts a fresh SemaphoreSlim with count 0 into slot 84 on every connect;
      // AdaptorOnUsbDisconnected releases this semaphore, so it must be set before any disconnect
      // event can arrive.
      Module1.SetSemaphore((SemaphoreRoot*)((byte*)a + 84L), new SemaphoreSlim(0));
      *(int*)((byte*)a + 360L) = 0;
      bool connecting = true;
      int retries = 0;
      Module1.AdaptorSetState(a, BleCommunicationAdaptorState.Connecting, (sbyte*)null);
      // Both link-layer octet counts start at 27 and are the values AdaptorComputeMaxPayload uses
      // below.
      int maxRxOctets = 27;
      int maxTxOctets = 27;
      ushort slaveLatency = 1;
      ushort supervisionTimeout = 5000;
      bool identityResolved = false;
      // The identity file is looked up relative to the process's current directory (see
      // GetIdentityFilePath), so changing that directory changes whether a saved bond is found.
      if (File.Exists(Module1.GetIdentityFilePath(Module1.GetBleDevice((BleDeviceRoot*)((byte*)a + 72L)))))
      {
        DeviceIdentity deviceIdentity = Module1.LoadDeviceIdentity(Module1.GetBleDevice((BleDeviceRoot*)((byte*)a + 72L)));
        // Any result other than -1 counts as resolved, and then bonding is skipped after
        // connecting.
        if (Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).SecurityManager.ResolveDeviceIdentity(deviceIdentity) != -1)
          identityResolved = true;
      }
      Console.WriteLine("Noahlink-Connecting to device ...");
      // Up to four connect attempts: the first plus three retries, each retry after a 100 ms
      // pause.
      while (connecting)
      {
        try
        {
          // Connects with slaveLatency 1 and supervisionTimeout 5000 passed along with the other
          // fixed arguments.
          Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).Connect(30, 60, slaveLatency, true, supervisionTimeout);
          if (!identityResolved)
          {
            Console.WriteLine("Noahlink bonding device ...");
            // Bonds with an empty string argument and stores the returned identity, so the next
            // connect finds the file and resolves instead of bonding again.
            DeviceIdentity deviceIdentity = Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).SecurityManager.PerformBonding("");
            Module1.SaveDeviceIdentity(Module1.GetBleDevice((BleDeviceRoot*)((byte*)a + 72L)), deviceIdentity);
          }
          // Once this is false, a later CPDException in this block takes the catch but the loop
          // still ends, so only failures before this point lead to another attempt.
          connecting = false;
          Module1.AdaptorSetState(a, BleCommunicationAdaptorState.Connected, (sbyte*)null);
          // The LED shows Connected before services are discovered; a service lookup failure below
          // changes the state to Error but leaves the LED unchanged.
          Module1.AccessCpDevice((CpDeviceRoot*)((byte*)a + 76L)).LED.SetLeds(LedPattern.Connected);
          *((sbyte*)a + 3392L) = 0;
          // MTU negotiation must run before AdaptorComputeMaxPayload, which reads MtuSize from the
          // device.
          Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).NegotiateMTU();
          // The payload is computed from the 27-octet values above, not from the 251 requested on
          // the next line.
          Module1.AdaptorComputeMaxPayload(a, maxRxOctets, maxTxOctets);
          Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).UpdatePacketLength(251);
          Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).DiscoverServices();
          // Looks up the main service by the UUID in slot 0; AdaptorReceive and AdaptorSupportsV2
          // use the same service.
          IService service = Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).Services[Module1.GetUuid((UuidRoot*)a)];
          if (service == null)
          {
            Console.WriteLine("Noahlink unable to find service {0}", Module1.AccessUuid((UuidRoot*)a).ToString());
            Module1.AdaptorSetState(a, BleCommunicationAdaptorState.Error, "Unable To find service");
            // Leaves the while loop; connecting is already false at this point.
            break;
          }
          IEnumerator<ICharacteristic> enumerator = service.Characteristics.GetEnumerator();
          // The list is sized for every characteristic but only receives those that can notify or
          // indicate, so its count can be smaller than the capacity.
          Module1.SetCallBackList((CallBackListRoot*)((byte*)a + 92L), new List<CharacteristicCallBack>(service.Characteristics.Count));
          while (enumerator.MoveNext())
          {
            ICharacteristic current = enumerator.Current;
            if (current.CanNotify || current.CanIndicate)
              Module1.GetCallBackList((CallBackListRoot*)((byte*)a + 92L)).Add(new CharacteristicCallBack(a, service, current));
          }
        }
        catch (CPDException ex)
        {
          // retries counts failures so far; on the fourth failure the exception text becomes the
          // error state.
          if (retries < 3)
          {
            Console.WriteLine("Noahlink connect retry ...");
            ++retries;
            Thread.Sleep(100);
          }
          else
          {
            connecting = false;
            Module1.AdaptorSetState(a, BleCommunicationAdaptorState.Error, ex.ToString());
          }
        }
      }
    }


    /// <summary>
    /// Marks the adaptor Disconnecting and asks the device to disconnect; an exception moves the
    /// state to Error instead. This method never sets Disconnected itself; AdaptorOnDisconnected
    /// does.
    /// </summary>
    internal static unsafe void AdaptorDisconnect(NoahLinkAdaptor* a)
    {
      Module1.AdaptorSetState(a, BleCommunicationAdaptorState.Disconnecting, (sbyte*)null);
      try
      {
        Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).Disconnect();
      }
      catch (Exception ex)
      {
        Module1.AdaptorSetState(a, BleCommunicationAdaptorState.Error, ex.ToString());
      }
    }


    /// <summary>
    /// Sets Disconnected and returns the LEDs to Idle; an LED failure then overrides the state with
    /// Error.
    /// </summary>
    internal static unsafe void AdaptorOnDisconnected(NoahLinkAdaptor* a)
    {
      Module1.AdaptorSetState(a, BleCommunicationAdaptorState.Disconnected, (sbyte*)null);
      try
      {
        Module1.AccessCpDevice((CpDeviceRoot*)((byte*)a + 76L)).LED.SetLeds(LedPattern.Idle);
      }
      catch (Exception ex)
      {
        Module1.AdaptorSetState(a, BleCommunicationAdaptorState.Error, ex.ToString());
      }
    }


    /// <summary>
    /// Stores at offset 356 the largest payload that fits in whole link-layer packets of the
    /// smaller octet count. With 27/27 and MtuSize 247: 251 / 27 = 9 packets, 9 * 27 - 7 = 236.
    /// With MtuSize 23: 27 / 27 = 1 packet, payload 20.
    /// </summary>
    internal static unsafe void AdaptorComputeMaxPayload(NoahLinkAdaptor* a, int maxRxOctets, int maxTxOctets)
    {
      uint llDataOctets = (uint)(maxRxOctets > maxTxOctets ? maxTxOctets : maxRxOctets);
      int mtuSize = Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).MtuSize;
      // Four bytes are added to the MTU before dividing it into link-layer packets.
      int mtuBytes = mtuSize + 4;
      int octets = (int)llDataOctets;
      // Integer division drops any partial packet.
      int packets = mtuBytes / octets;
      uint payload = (uint)(packets * octets - 7);
      *(int*)((byte*)a + 356L) = (int)payload;
      Console.WriteLine("MaxPayload: {0} with MTU {1} and DL {2} and packets {3}", payload, mtuSize, llDataOctets, packets);
    }


    /// <summary>
    /// Reads one characteristic value into data and returns the number of bytes copied, at most n;
    /// any further bytes of the value are dropped. Example: a 20-byte value with n = 8 copies 8 and
    /// returns 8.
    /// </summary>
    internal static unsafe uint AdaptorRead(NoahLinkAdaptor* a, sbyte* serviceUuid, sbyte* charUuid, byte* data, uint n, BleError* error)
    {
      *error = BleError.Failure;
      // In the Error state the call returns 0 and leaves *error as Failure without touching the
      // device.
      if (*(int*)((byte*)a + 96L) == (int)BleCommunicationAdaptorState.Error)
        return 0U;
      try
      {
        IService service = Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).Services[new string(serviceUuid)];
        // A missing service falls through to the final return with *error still Failure, while a
        // missing characteristic reports CharacteristicNotFound.
        if (service != null)
        {
          ICharacteristic characteristic = service.Characteristics[new string(charUuid)];
          if (characteristic != null)
          {
            IEnumerator<byte> enumerator = characteristic.ReadValue().Data.GetEnumerator();
            uint count = 0U;
            // Stops at whichever ends first, the value or the caller's buffer size n.
            while (enumerator.MoveNext() && count < n)
            {
              data[count] = enumerator.Current;
              ++count;
            }
            *error = BleError.Ok;
            return count;
          }
          else
          {
            *error = BleError.CharacteristicNotFound;
            return 0U;
          }
        }
      }
      catch (Exception)
      {
        *error = BleError.Failure;
      }
      // Reached when the service is missing or an exception was caught.
      return 0U;
    }


    /// <summary>
    /// Writes n bytes from data to the named characteristic and reports the outcome in *error; the
    /// error rules match AdaptorRead.
    /// </summary>
    internal static unsafe void AdaptorWrite(NoahLinkAdaptor* a, sbyte* serviceUuid, sbyte* charUuid, byte* data, uint n, BleError* error)
    {
      *error = BleError.Failure;
      if (*(int*)((byte*)a + 96L) == (int)BleCommunicationAdaptorState.Error)
        return;
      try
      {
        IService service = Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).Services[new string(serviceUuid)];
        if (service != null)
        {
          ICharacteristic characteristic = service.Characteristics[new string(charUuid)];
          if (characteristic != null)
          {
            // Copies the unmanaged bytes into a managed array first because WriteValue takes a
            // byte[]; n = 0 writes an empty array.
            byte[] bytes = new byte[(int)n];
            Marshal.Copy((IntPtr)data, bytes, 0, (int)n);
            characteristic.WriteValue(bytes);
            *error = BleError.Ok;
          }
          else
            *error = BleError.CharacteristicNotFound;
        }
      }
      catch (Exception)
      {
        *error = BleError.Failure;
      }
    }


    /// <summary>
    /// Fills exactly n bytes by reading the characteristic in slot 4 of the main service
    /// repeatedly, since one read can return fewer bytes than requested. Example: n = 50 with
    /// 20-byte reads copies 20, 20, then 10, and the last read's other 10 bytes are discarded.
    /// </summary>
    internal static unsafe void AdaptorReceive(NoahLinkAdaptor* a, byte* data, uint n, BleError* error)
    {
      *error = BleError.Failure;
      if (*(int*)((byte*)a + 96L) == (int)BleCommunicationAdaptorState.Error)
        return;
      try
      {
        // Both UUIDs come from the adaptor block: the service from slot 0 and the characteristic
        // from slot 4.
        ICharacteristic characteristic = Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).Services[Module1.GetUuid((UuidRoot*)a)].Characteristics[Module1.GetUuid((UuidRoot*)((byte*)a + 4L))];
        // n counts down as bytes are stored, so the outer loop ends exactly when the buffer is
        // full; n = 0 on entry skips reading and reports Ok.
        while (n > 0U)
        {
          IReadOnlyCollection<byte> value = characteristic.ReadValue().Data;
          // An empty read would keep this loop from making progress, so it moves the adaptor to
          // Error and returns with *error still Failure.
          if (value.Count == 0)
          {
            Module1.AdaptorSetState(a, BleCommunicationAdaptorState.Error, "0 length cmd_recv length");
            Module1.AccessCpDevice((CpDeviceRoot*)((byte*)a + 76L)).LED.SetLeds(LedPattern.Connected);
            return;
          }
          IEnumerator<byte> enumerator = value.GetEnumerator();
          while (enumerator.MoveNext() && n > 0U)
          {
            *data = enumerator.Current;
            ++data;
            --n;
          }
        }
        // Resets the LEDs to Connected after a full receive.
        Module1.AccessCpDevice((CpDeviceRoot*)((byte*)a + 76L)).LED.SetLeds(LedPattern.Connected);
        *error = BleError.Ok;
      }
      catch (Exception)
      {
        *error = BleError.Failure;
      }
    }


    /// <summary>
    /// True when the main service has a characteristic with the UUID in slot 12; no V2 support is
    /// reported by a null lookup result.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AdaptorSupportsV2(NoahLinkAdaptor* a)
    {
      return Module1.AccessBleDevice((BleDeviceRoot*)((byte*)a + 72L)).Services[Module1.GetUuid((UuidRoot*)a)].Characteristics[Module1.GetUuid((UuidRoot*)((byte*)a + 12L))] != null;
    }


    /// <summary>
    /// Builds a relative file name from the device address and address type, such as
    /// "&lt;address&gt;-&lt;type&gt;.xml", so it resolves against the current directory.
    /// </summary>
    internal static string GetIdentityFilePath(IBleDevice device)
    {
      return device.Address + "-" + device.AddressType.ToString() + ".xml";
    }


    /// <summary>
    /// Reads a DeviceIdentity back from the file written by SaveDeviceIdentity; a missing or
    /// malformed file throws.
    /// </summary>
    internal static DeviceIdentity LoadDeviceIdentity(IBleDevice device)
    {
      string path = Module1.GetIdentityFilePath(device);
      XmlSerializer serializer = new XmlSerializer(typeof (DeviceIdentity));
      XmlReaderSettings settings = new XmlReaderSettings();
      // Prohibit makes the reader throw on any DTD, and a null resolver stops it from loading
      // external resources while deserializing.
      settings.DtdProcessing = DtdProcessing.Prohibit;
      settings.XmlResolver = null;
      using (StreamReader reader = new StreamReader(path))
      using (XmlReader xmlReader = XmlReader.Create(reader, settings))
        return (DeviceIdentity)serializer.Deserialize(xmlReader);
    }


    /// <summary>
    /// Handles removal of the USB dongle: it records the Error state with its text, then sets
    /// Disconnected. The byte at offset 3392 becomes 1 (AdaptorConnect clears it to 0), and the
    /// semaphore AdaptorConnect put in slot 84 is released so a waiter on it wakes.
    /// </summary>
    internal static unsafe void AdaptorOnUsbDisconnected(NoahLinkAdaptor* a, string message)
    {
      Module1.AdaptorSetState(a, BleCommunicationAdaptorState.Error, "Noahlink Wireless disconnected from USB");
      Module1.AdaptorSetState(a, BleCommunicationAdaptorState.Disconnected, (sbyte*)null);
      *((sbyte*)a + 3392L) = 1;
      Module1.GetSemaphore((SemaphoreRoot*)((byte*)a + 84L)).Release();
    }


    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool PathsEqual(string p1, string p2)
    {
      // Both paths are made absolute and trailing backslashes are trimmed before an invariant,
      // case-insensitive comparison. For example "C:\Drivers\" and "c:\drivers" compare equal.
      return string.Compare(Path.GetFullPath(p1).TrimEnd('\\'), Path.GetFullPath(p2).TrimEnd('\\'), StringComparison.InvariantCultureIgnoreCase) == 0;
    }


    // Kept out of its callers: inlined into GetSharedInstance, it would make Mono load the dongle
    // library before InstallAssemblyResolver could point it at the driver folder.
    [MethodImpl(MethodImplOptions.NoInlining)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ManagerIsOpen(Manager* a)
    {
      // A manager counts as open when its CP device slot at offset 0 holds a non-null target;
      // GetSharedInstance discards a manager that fails this test.
      return Module1.GetCpDevice((CpDeviceRoot*)a) != null;
    }


    /// <summary>
    /// Creates a fresh ScanResult from the int at offset 16, wraps its DeviceFoundEvent in a
    /// handler kept in slot 20, subscribes it and starts scanning. Exceptions are only printed.
    /// </summary>
    internal static unsafe void ManagerStartScan(Manager* a)
    {
      try
      {
        if (Module1.ManagerIsOpen(a))
        {
          ScanResultRoot* scanResult = (ScanResultRoot*)((byte*)a + 4L);
          Module1.SetScanResult(scanResult, new ScanResult(*(int*)((byte*)a + 16L)));
          ScanHandlerRoot* scanHandler = (ScanHandlerRoot*)((byte*)a + 20L);
          // The delegate is stored so ManagerStopScan can unsubscribe the same instance; removing
          // a newly created delegate would not match.
          Module1.SetScanHandler(scanHandler, new EventHandler<ScannedDeviceUpdateEventArgs>(Module1.GetScanResult(scanResult).DeviceFoundEvent));
          Module1.AccessCpDevice((CpDeviceRoot*)a).OnScannedDevicesUpdates += Module1.GetScanHandler(scanHandler);
          Module1.AccessCpDevice((CpDeviceRoot*)a).StartScanning(true);
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine("Noahlink error: {0}", ex.ToString());
      }
    }


    /// <summary>
    /// Stops scanning and unsubscribes the handler that ManagerStartScan stored in slot 20; it does
    /// nothing when the manager is not open.
    /// </summary>
    internal static unsafe void ManagerStopScan(Manager* a)
    {
      try
      {
        if (!Module1.ManagerIsOpen(a))
          return;
        Module1.AccessCpDevice((CpDeviceRoot*)a).StopScanning();
        Module1.AccessCpDevice((CpDeviceRoot*)a).OnScannedDevicesUpdates -= Module1.GetScanHandler((ScanHandlerRoot*)((byte*)a + 20L));
      }
      catch (Exception ex)
      {
        Console.WriteLine("Noahlink error: {0}", ex.ToString());
      }
    }


    /// <summary>
    /// Returns a new adaptor for the first scanned device whose address equals uuid exactly
    /// (ordinal, case-sensitive). Returns null when the manager is not open, no device matches,
    /// malloc fails or construction throws.
    /// </summary>
    internal static unsafe void* ManagerCreateAdaptor(Manager* a, sbyte* uuid)
    {
      try
      {
        if (Module1.ManagerIsOpen(a))
        {
          string address = new string(uuid);
          IEnumerator<IBleDevice> enumerator = Module1.AccessCpDevice((CpDeviceRoot*)a).ScannedDevices.GetEnumerator();
          while (enumerator.MoveNext())
          {
            IBleDevice current = enumerator.Current;
            if (current.Address == address)
            {
              // 3408 bytes is the adaptor block size; BleNoahLinkCommunicationAdaptor_Delete frees
              // the same size.
              NoahLinkAdaptor* memory = (NoahLinkAdaptor*)Module1.@new(3408U);
              bool constructed = false;
              NoahLinkAdaptor* adaptor;
              try
              {
                adaptor = memory != null ? Module1.AdaptorConstruct(memory, current, Module1.GetCpDevice((CpDeviceRoot*)a)) : (NoahLinkAdaptor*)null;
                constructed = true;
              }
              finally
              {
                // If AdaptorConstruct throws, the raw block is freed here and the exception then
                // reaches the outer catch, which returns null.
                if (!constructed)
                  Module1.delete(memory, 3408U);
              }
              return adaptor;
            }
          }
        }
        return null;
      }
      catch (Exception ex)
      {
        Console.WriteLine("Noahlink error: {0}", ex.ToString());
        return null;
      }
    }


    /// <summary>
    /// Lazily creates the single process-wide manager. The assembly resolver is installed before
    /// construction so the driver path in nlwpath is known. A manager that does not open is
    /// destroyed and the field cleared, so a later call tries again from scratch.
    /// </summary>
    internal static unsafe void* BleNoahLinkManager_GetSharedInstance(sbyte* nlwpath)
    {
      if (Module1.sharedManager == null)
      {
        ResolveEventHandler eventHandler = null;
        // eventHandler is filled in by reference and handed to the manager, which keeps it.
        Module1.InstallAssemblyResolver(ref eventHandler, new string(nlwpath));
        try
        {
          Manager* memory = (Manager*)Module1.@new(24U);
          bool constructed = false;
          Manager* manager;
          try
          {
            manager = memory != null ? Module1.ManagerConstruct(memory, eventHandler, new string(nlwpath)) : (Manager*)null;
            constructed = true;
          }
          finally
          {
            if (!constructed)
              Module1.delete(memory, 24U);
          }
          Module1.sharedManager = manager;
          // After construction the manager must hold a CP device; otherwise it is torn down
          // immediately.
          if (!Module1.ManagerIsOpen(manager))
          {
            if (Module1.sharedManager != null)
              Module1.ManagerDeletingDestructor((Manager*)Module1.sharedManager, 1U);
            Module1.sharedManager = null;
          }
        }
        catch (MissingMethodException ex)
        {
          // A MissingMethodException is read as a driver that lacks an expected method, so it
          // prints an update hint instead of the generic error.
          Console.WriteLine("Update Noahlink drivers to version 1.3.0");
          Console.WriteLine("{0}", ex.ToString());
        }
        catch (Exception ex)
        {
          Console.WriteLine("Noahlink error: {0}", ex.ToString());
        }
      }
      // Null when creation failed or the manager did not open.
      return Module1.sharedManager;
    }


    /// <summary>
    /// Runs ManagerDestroy and frees the 24-byte block only when bit 0 of flags is set; the
    /// returned pointer is invalid after freeing.
    /// </summary>
    internal static unsafe void* ManagerDeletingDestructor(Manager* a, uint flags)
    {
      Module1.ManagerDestroy(a);
      if (((int)flags & 1) != 0)
        Module1.delete(a, 24U);
      return a;
    }


    /// <summary>
    /// Destroys and frees whatever manager is passed, then clears sharedManager whether or not the
    /// two were the same; null is ignored.
    /// </summary>
    internal static unsafe void BleNoahLinkManager_DeleteSharedInstance(void* manager)
    {
      if (manager == null)
        return;
      Module1.ManagerDestroy((Manager*)manager);
      Module1.delete(manager, 24U);
      Module1.sharedManager = null;
    }


    internal static unsafe void BleNoahLinkManager_StartScan(void* manager)
    {
      Module1.ManagerStartScan((Manager*)manager);
    }


    internal static unsafe void BleNoahLinkManager_StopScan(void* manager)
    {
      Module1.ManagerStopScan((Manager*)manager);
    }


    /// <summary>
    /// *error is always set to Ok, so a null return (no manager, or no matching device) must be
    /// detected from the pointer itself.
    /// </summary>
    internal static unsafe void* BleNoahLinkCommunicationAdaptor_Create(sbyte* uuid, sbyte* nlwpath, BleError* error)
    {
      *error = BleError.Ok;
      return Module1.ManagerCreateAdaptor((Manager*)Module1.BleNoahLinkManager_GetSharedInstance(nlwpath), uuid);
    }


    internal static unsafe sbyte* BleNoahLinkCommunicationAdaptor_Identity(void* adaptor)
    {
      // Returns the string pointer stored at offset 20, or null while in the Error state.
      return *(int*)((byte*)adaptor + 96L) == (int)BleCommunicationAdaptorState.Error ? (sbyte*)0 : *(sbyte**)((byte*)adaptor + 20L);
    }


    internal static unsafe int BleNoahLinkCommunicationAdaptor_Rssi(void* adaptor)
    {
      // Reports 0 in the Error state instead of asking the device.
      return *(int*)((byte*)adaptor + 96L) == (int)BleCommunicationAdaptorState.Error ? 0 : Module1.AccessBleDevice((BleDeviceRoot*)((byte*)adaptor + 72L)).RSSI;
    }


    internal static unsafe sbyte* BleNoahLinkCommunicationAdaptor_Name(void* adaptor)
    {
      // Returns the name pointer stored at offset 3384, or null in the Error state.
      return *(int*)((byte*)adaptor + 96L) == (int)BleCommunicationAdaptorState.Error ? (sbyte*)0 : *(sbyte**)((byte*)adaptor + 3384L);
    }


    /// <summary>
    /// Copies up to max_n bytes of stored manufacturing data, from offset 28 with its length at
    /// offset 68, and returns the count. Example: max_n = 10 with 6 stored bytes copies and returns
    /// 6; in the Error state it returns 0 and copies nothing.
    /// </summary>
    internal static unsafe uint BleNoahLinkCommunicationAdaptor_ManufacturingData(void* adaptor, byte* data, uint max_n)
    {
      uint n = max_n;
      if (*(int*)((byte*)adaptor + 96L) == (int)BleCommunicationAdaptorState.Error)
        return 0U;
      uint stored = (uint)*(int*)((byte*)adaptor + 68L);
      if (max_n > stored)
        n = stored;
      Module1.memmove(data, (byte*)adaptor + 28L, n);
      return n;
    }


    internal static unsafe BleCommunicationAdaptorState BleNoahLinkCommunicationAdaptor_GetState(void* adaptor)
    {
      // Raw read of the state int at offset 96, valid in any state.
      return (BleCommunicationAdaptorState)(*(int*)((byte*)adaptor + 96L));
    }


    internal static unsafe sbyte* BleNoahLinkCommunicationAdaptor_GetErrorDescription(void* adaptor)
    {
      // Returns a pointer to the inline text at offset 100 only in the Error state and null
      // otherwise; the pointer lives inside the adaptor block and is invalid after Delete.
      return *(int*)((byte*)adaptor + 96L) != (int)BleCommunicationAdaptorState.Error ? (sbyte*)0 : (sbyte*)((byte*)adaptor + 100L);
    }


    internal static unsafe void BleNoahLinkCommunicationAdaptor_Connect(void* adaptor)
    {
      Module1.AdaptorConnect((NoahLinkAdaptor*)adaptor);
    }


    internal static unsafe void BleNoahLinkCommunicationAdaptor_Disconnect(void* adaptor)
    {
      Module1.AdaptorDisconnect((NoahLinkAdaptor*)adaptor);
    }


    internal static unsafe uint BleNoahLinkCommunicationAdaptor_Read(void* adaptor, sbyte* serviceUuid, sbyte* charUuid, byte* data, uint n, BleError* error)
    {
      return Module1.AdaptorRead((NoahLinkAdaptor*)adaptor, serviceUuid, charUuid, data, n, error);
    }


    internal static unsafe void BleNoahLinkCommunicationAdaptor_Write(void* adaptor, sbyte* serviceUuid, sbyte* charUuid, byte* data, uint n, BleError* error)
    {
      Module1.AdaptorWrite((NoahLinkAdaptor*)adaptor, serviceUuid, charUuid, data, n, error);
    }


    internal static unsafe void BleNoahLinkCommunicationAdaptor_Receive(void* adaptor, byte* data, uint n, BleError* error)
    {
      Module1.AdaptorReceive((NoahLinkAdaptor*)adaptor, data, n, error);
    }


    internal static unsafe void BleNoahLinkCommunicationAdaptor_Send(void* adaptor, byte cmd, byte* data, uint n, BleError* error)
    {
      Module1.AdaptorSend((NoahLinkAdaptor*)adaptor, cmd, data, n, error);
    }


    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool BleNoahLinkCommunicationAdaptor_SupportV2(void* adaptor)
    {
      return Module1.AdaptorSupportsV2((NoahLinkAdaptor*)adaptor);
    }


    internal static unsafe uint BleNoahLinkCommunicationAdaptor_Send2MTU(void* adaptor)
    {
      // Returns one of two fixed sizes depending on whether the V2 characteristic is present.
      return Module1.AdaptorSupportsV2((NoahLinkAdaptor*)adaptor) ? 1020U : 1000000U;
    }


    internal static unsafe uint BleNoahLinkCommunicationAdaptor_Receive2(void* adaptor, byte* data, uint n, BleError* error)
    {
      return Module1.AdaptorReceive2((NoahLinkAdaptor*)adaptor, data, n, error);
    }


    internal static unsafe void BleNoahLinkCommunicationAdaptor_Send2(void* adaptor, byte* data, uint n, BleError* error)
    {
      Module1.AdaptorSend2((NoahLinkAdaptor*)adaptor, data, n, error);
    }


    /// <summary>
    /// Stores only the pointer at offset 3376; the delegate object must stay valid for as long as
    /// the adaptor may use it.
    /// </summary>
    internal static unsafe void BleNoahLinkCommunicationAdaptor_RegisterDelegate(void* adaptor, BleCommunicationAdaptorDelegate* @delegate)
    {
      *(BleCommunicationAdaptorDelegate**)((byte*)adaptor + 3376L) = @delegate;
    }


    /// <summary>
    /// Null is ignored; otherwise AdaptorDestroy runs and then the 3408-byte block allocated in
    /// ManagerCreateAdaptor is freed, so the handle must not be used afterwards.
    /// </summary>
    internal static unsafe void BleNoahLinkCommunicationAdaptor_Delete(void* adaptor)
    {
      if (adaptor == null)
        return;
      Module1.AdaptorDestroy((NoahLinkAdaptor*)adaptor);
      Module1.delete(adaptor, 3408U);
    }


    /// <summary>
    /// Each slot holds a GCHandle converted to an int; this reads the handle back and casts its
    /// target, which is null until Set has run.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe EventHandler<ScannedDeviceUpdateEventArgs> GetScanHandler(ScanHandlerRoot* a)
    {
      return (EventHandler<ScannedDeviceUpdateEventArgs>)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ScanHandlerRoot* SetScanHandler(ScanHandlerRoot* a, EventHandler<ScannedDeviceUpdateEventArgs> t)
    {
      // The slot must already hold a handle from AllocScanHandler; only the handle's target
      // changes, the slot value stays the same.
      GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
      handle.Target = t;
      return a;
    }


    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeScanHandler(ScanHandlerRoot* a)
    {
      ((GCHandle)new IntPtr(*(int*)a)).Free();
      *(int*)a = 0;
    }


    /// <summary>
    /// Allocates a normal GCHandle with a null target and stores it in the slot; it must run before
    /// any Set or Get on the slot, and FreeScanHandler releases it.
    /// </summary>
    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe ScanHandlerRoot* AllocScanHandler(ScanHandlerRoot* a)
    {
      *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
      return a;
    }


    /// <summary>
    /// Same slot scheme as the scan handler: the int is a GCHandle whose target is the resolver
    /// delegate.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe ResolveEventHandler GetResolveHandler(ResolveHandlerRoot* a)
    {
      return (ResolveEventHandler)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe ResolveHandlerRoot* SetResolveHandler(ResolveHandlerRoot* a, ResolveEventHandler t)
    {
      // Replaces the handle's target in place; the slot needs a prior AllocResolveHandler.
      GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
      handle.Target = t;
      return a;
    }


    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeResolveHandler(ResolveHandlerRoot* a)
    {
      ((GCHandle)new IntPtr(*(int*)a)).Free();
      *(int*)a = 0;
    }


    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe ResolveHandlerRoot* AllocResolveHandler(ResolveHandlerRoot* a)
    {
      *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
      return a;
    }


    /// <summary>
    /// Reads the ScanResult kept alive by the slot's GCHandle; ManagerStartScan replaces it on
    /// every scan start.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe ScanResult GetScanResult(ScanResultRoot* a)
    {
      return (ScanResult)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ScanResultRoot* SetScanResult(ScanResultRoot* a, ScanResult t)
    {
      // Requires AllocScanResult to have put a handle in the slot first.
      GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
      handle.Target = t;
      return a;
    }


    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeScanResult(ScanResultRoot* a)
    {
      ((GCHandle)new IntPtr(*(int*)a)).Free();
      *(int*)a = 0;
    }


    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe ScanResultRoot* AllocScanResult(ScanResultRoot* a)
    {
      *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
      return a;
    }


    /// <summary>
    /// Returns the USB disconnect delegate stored through this slot's GCHandle.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe EventHandler<USBDisconnectEventArgs> GetUsbDisconnectHandler(UsbDisconnectHandlerRoot* a)
    {
      return (EventHandler<USBDisconnectEventArgs>)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe UsbDisconnectHandlerRoot* SetUsbDisconnectHandler(UsbDisconnectHandlerRoot* a, EventHandler<USBDisconnectEventArgs> t)
    {
      // Changes the target of the existing handle; the slot needs a prior
      // AllocUsbDisconnectHandler.
      GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
      handle.Target = t;
      return a;
    }


    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeUsbDisconnectHandler(UsbDisconnectHandlerRoot* a)
    {
      ((GCHandle)new IntPtr(*(int*)a)).Free();
      *(int*)a = 0;
    }


    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe UsbDisconnectHandlerRoot* AllocUsbDisconnectHandler(UsbDisconnectHandlerRoot* a)
    {
      *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
      return a;
    }


    /// <summary>
    /// Returns the packet length update delegate stored through this slot's GCHandle.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe EventHandler<PacketLengthUpdateEventArgs> GetPacketLengthHandler(PacketLengthHandlerRoot* a)
    {
      return (EventHandler<PacketLengthUpdateEventArgs>)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe PacketLengthHandlerRoot* SetPacketLengthHandler(PacketLengthHandlerRoot* a, EventHandler<PacketLengthUpdateEventArgs> t)
    {
      // Same in-place target update as the other Set helpers.
      GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
      handle.Target = t;
      return a;
    }


    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreePacketLengthHandler(PacketLengthHandlerRoot* a)
    {
      ((GCHandle)new IntPtr(*(int*)a)).Free();
      *(int*)a = 0;
    }


    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe PacketLengthHandlerRoot* AllocPacketLengthHandler(PacketLengthHandlerRoot* a)
    {
      *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
      return a;
    }


    /// <summary>
    /// Returns the disconnect delegate stored through this slot's GCHandle.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe EventHandler<DisconnectEventArgs> GetDisconnectHandler(DisconnectHandlerRoot* a)
    {
      return (EventHandler<DisconnectEventArgs>)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe DisconnectHandlerRoot* SetDisconnectHandler(DisconnectHandlerRoot* a, EventHandler<DisconnectEventArgs> t)
    {
      // Same in-place target update as the other Set helpers.
      GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
      handle.Target = t;
      return a;
    }


    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeDisconnectHandler(DisconnectHandlerRoot* a)
    {
      ((GCHandle)new IntPtr(*(int*)a)).Free();
      *(int*)a = 0;
    }


    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe DisconnectHandlerRoot* AllocDisconnectHandler(DisconnectHandlerRoot* a)
    {
      *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
      return a;
    }


    /// <summary>
    /// Returns the callback list at adaptor offset 92, which AdaptorConnect rebuilds on each
    /// successful connect.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe List<CharacteristicCallBack> GetCallBackList(CallBackListRoot* a)
    {
      return (List<CharacteristicCallBack>)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe CallBackListRoot* SetCallBackList(CallBackListRoot* a, List<CharacteristicCallBack> t)
    {
      // Replacing the target drops the handle's reference to the previous list.
      GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
      handle.Target = t;
      return a;
    }


    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeCallBackList(CallBackListRoot* a)
    {
      ((GCHandle)new IntPtr(*(int*)a)).Free();
      *(int*)a = 0;
    }


    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe CallBackListRoot* AllocCallBackList(CallBackListRoot* a)
    {
      *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
      return a;
    }


    /// <summary>
    /// Returns the semaphore at adaptor offset 84 that AdaptorConnect creates and
    /// AdaptorOnUsbDisconnected releases.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe SemaphoreSlim GetSemaphore(SemaphoreRoot* a)
    {
      return (SemaphoreSlim)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe SemaphoreRoot* SetSemaphore(SemaphoreRoot* a, SemaphoreSlim t)
    {
      // Same in-place target update as the other Set helpers.
      GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
      handle.Target = t;
      return a;
    }


    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeSemaphore(SemaphoreRoot* a)
    {
      ((GCHandle)new IntPtr(*(int*)a)).Free();
      *(int*)a = 0;
    }


    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe SemaphoreRoot* AllocSemaphore(SemaphoreRoot* a)
    {
      *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
      return a;
    }


    /// <summary>
    /// Returns the AdaptorCallBacks object stored through this slot's GCHandle.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe AdaptorCallBacks GetAdaptorCallBacks(AdaptorCallBacksRoot* a)
    {
      return (AdaptorCallBacks)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe AdaptorCallBacksRoot* SetAdaptorCallBacks(AdaptorCallBacksRoot* a, AdaptorCallBacks t)
    {
      // Same in-place target update as the other Set helpers.
      GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
      handle.Target = t;
      return a;
    }


    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeAdaptorCallBacks(AdaptorCallBacksRoot* a)
    {
      ((GCHandle)new IntPtr(*(int*)a)).Free();
      *(int*)a = 0;
    }


    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe AdaptorCallBacksRoot* AllocAdaptorCallBacks(AdaptorCallBacksRoot* a)
    {
      *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
      return a;
    }


    /// <summary>
    /// AccessCpDevice and GetCpDevice have identical bodies; both cast the slot's handle target to
    /// ICPDevice.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe ICPDevice AccessCpDevice(CpDeviceRoot* a)
    {
      return (ICPDevice)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [SecuritySafeCritical]
    internal static unsafe ICPDevice GetCpDevice(CpDeviceRoot* a)
    {
      return (ICPDevice)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe CpDeviceRoot* SetCpDevice(CpDeviceRoot* a, ICPDevice t)
    {
      // Same in-place target update as the other Set helpers.
      GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
      handle.Target = t;
      return a;
    }


    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeCpDevice(CpDeviceRoot* a)
    {
      ((GCHandle)new IntPtr(*(int*)a)).Free();
      *(int*)a = 0;
    }


    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe CpDeviceRoot* AllocCpDevice(CpDeviceRoot* a)
    {
      *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
      return a;
    }


    /// <summary>
    /// AccessBleDevice and GetBleDevice have identical bodies; the adaptor keeps its BLE device
    /// slot at offset 72.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe IBleDevice AccessBleDevice(BleDeviceRoot* a)
    {
      return (IBleDevice)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [SecuritySafeCritical]
    internal static unsafe IBleDevice GetBleDevice(BleDeviceRoot* a)
    {
      return (IBleDevice)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe BleDeviceRoot* SetBleDevice(BleDeviceRoot* a, IBleDevice t)
    {
      // Same in-place target update as the other Set helpers.
      GCHandle handle = (GCHandle)new IntPtr(*(int*)a);
      handle.Target = t;
      return a;
    }


    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void FreeBleDevice(BleDeviceRoot* a)
    {
      ((GCHandle)new IntPtr(*(int*)a)).Free();
      *(int*)a = 0;
    }


    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal static unsafe BleDeviceRoot* AllocBleDevice(BleDeviceRoot* a)
    {
      *(int*)a = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
      return a;
    }


    /// <summary>
    /// AccessUuid and GetUuid have identical bodies; the adaptor's UUID slots are at offsets 0, 4
    /// and 12.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe Uuid AccessUuid(UuidRoot* a)
    {
      return (Uuid)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    [SecuritySafeCritical]
    internal static unsafe Uuid GetUuid(UuidRoot* a)
    {
      return (Uuid)((GCHandle)new IntPtr(*(int*)a)).Target;
    }


    /// <summary>
    /// Frees the UUID handle and zeros the slot, so a later Get on it is not valid.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeUuid(UuidRoot* a)
    {
      ((GCHandle)new IntPtr(*(int*)a)).Free();
      *(int*)a = 0;
    }


    /// <summary>
    /// Returns the error code kept as an int at offset 20 of the cobs_t block.
    /// </summary>
    internal static unsafe cobs_error_e cobs_error(cobs_t* c)
    {
      return (cobs_error_e)(*(int*)((byte*)c + 20L));
    }


    /// <summary>
    /// Returns the count stored at offset 12 when the block's fields are consistent, otherwise
    /// records error 2 and returns 0. The rule: count minus the int at offset 8 must equal the byte
    /// at offset 16 minus 1. Example: count 10, offset-8 value 5, byte 6 gives 5 == 5, so 10 is
    /// returned if no error was already set.
    /// </summary>
    internal static unsafe uint cobs_dec_finish(cobs_t* c)
    {
      uint count = (uint)*(int*)((byte*)c + 12L);
      if ((int)count - *(int*)((byte*)c + 8L) != *(byte*)((byte*)c + 16L) - 1)
        *(int*)((byte*)c + 20L) = 2;
      // An error already set before this call also makes the result 0, even when the check above
      // passes.
      return *(int*)((byte*)c + 20L) != 0 ? 0U : count;
    }
}
