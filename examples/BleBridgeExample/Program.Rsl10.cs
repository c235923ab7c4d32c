// Example host, RSL10 part: the manager on a COM port, scan, and the adaptor calls over the RSL10 dongle.
using System;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

static partial class Program
{
    /// <summary>
    /// Service and characteristic UUIDs for the Write and Read calls below. The last Read passes
    /// the service UUID in the characteristic slot.
    /// </summary>
    const string ha_service = "32b21b6c-5f81-4820-91e3-56f01522c37a";
    const string ha_response = "62375654-1a7a-4701-9346-dfd02b69835a";
    const string ha_command = "4628e4ff-830d-4652-9852-f126fda2d1fa";

    /// <summary>
    /// Held in a static readonly field so the garbage collector keeps the delegate alive while
    /// native code holds the function pointer made from it.
    /// </summary>
    static readonly unsafe BleManagerDelegate.device_found_fn device_found_fn = on_device_found;
    /// <summary>
    /// Null until on_device_found reports a device. The latest report wins, and CreateAdaptor uses
    /// whatever address is stored by then.
    /// </summary>
    static string found_address;

    /// <summary>Runs the RSL10 steps on args[1], default the first COM port the machine lists.</summary>
    static partial void run_rsl10(string[] args)
    {
        // FirstOrDefault gives null when the machine lists no COM port, and then the steps are
        // skipped.
        string port = args.Length > 1 ? args[1] : SerialPort.GetPortNames().FirstOrDefault();
        Console.WriteLine("== RSL10 dongle on {0}", port ?? "(no COM port)");
        if (port != null)
            rsl10_steps(port);
    }

    static unsafe void rsl10_steps(string port)
    {
        // Only prints whether a shared instance comes back for this port name. The pointer is not
        // kept.
        Console.WriteLine("shared manager on COM99: {0}", Module1.BleManager_GetRsl10SharedInstance(c_string("COM99")) == null ? "none" : "open");
        Rsl10Manager* manager = (Rsl10Manager*)Module1.BleManager_GetRsl10SharedInstance(c_string(port));
        Console.WriteLine("shared manager: {0}", manager == null ? "none" : "open");
        if (manager == null)
            return;
        Console.WriteLine("dongle compatible: {0}", Module1.IsDongleCompatible(manager));
        // The delegate block is allocated in unmanaged memory so its address stays fixed while it
        // is registered. It is freed only at the end, after the manager is deleted.
        BleManagerDelegate* finder = (BleManagerDelegate*)Marshal.AllocHGlobal(sizeof(BleManagerDelegate));
        finder->context = IntPtr.Zero;
        finder->on_device_found = Marshal.GetFunctionPointerForDelegate(device_found_fn);
        Module1.BleManager_RegisterDelegate(manager, finder);
        Module1.BleManager_StartScan(manager);
        Module1.BleManager_StopScan(manager);
        // Starts as Ok, and each call below writes its result through this address.
        BleError error = BleError.Ok;
        void* adaptor = Module1.CreateAdaptor(manager, c_string(found_address), &error);
        Console.WriteLine("adaptor for {0}: {1} {2}", found_address, adaptor == null ? "null" : "created", error);
        BleCommunicationAdaptorDelegate* host = (BleCommunicationAdaptorDelegate*)Marshal.AllocHGlobal(sizeof(BleCommunicationAdaptorDelegate));
        host->context = IntPtr.Zero;
        host->on_state_changed = Marshal.GetFunctionPointerForDelegate(state_fn);
        host->on_notification = Marshal.GetFunctionPointerForDelegate(notification_fn);
        Module1.BleCommunicationAdaptor_RegisterDelegate(adaptor, host);

        Module1.BleCommunicationAdaptor_Connect(adaptor);
        byte* a = (byte*)adaptor;
        // Reads four ints, 4 bytes apart, at byte offsets 364 to 376 inside the adaptor, printed
        // in the order the format string labels them.
        Console.WriteLine("state: {0}, MTU {1}, data length tx {2} rx {3}, max payload {4}", Module1.BleCommunicationAdaptor_GetState(adaptor),
            *(int*)(a + 364), *(int*)(a + 368), *(int*)(a + 372), *(int*)(a + 376));
        Console.WriteLine("identity: {0}", new string(Module1.BleCommunicationAdaptor_Identity(adaptor)));
        Console.WriteLine("name: {0}", new string(Module1.BleCommunicationAdaptor_Name(adaptor)));
        Console.WriteLine("RSSI: {0}", Module1.BleCommunicationAdaptor_Rssi(adaptor));
        byte* maker = stackalloc byte[64];
        // ManufacturingData gets a 64-byte stack buffer and returns the byte count that hex then
        // prints.
        Console.WriteLine("manufacturing data: {0}", hex(maker, Module1.BleCommunicationAdaptor_ManufacturingData(adaptor, maker, 64U)));
        Console.WriteLine("supports V2: {0}, send2 MTU {1}", Module1.BleCommunicationAdaptor_SupportV2(adaptor), Module1.BleCommunicationAdaptor_Send2MTU(adaptor));

        // One 1100-byte buffer serves every receive and read below; Receive2 is given its full
        // size.
        byte* answer = stackalloc byte[1100];
        byte[] hello = Encoding.ASCII.GetBytes("hello");
        fixed (byte* p = hello)
            Module1.BleCommunicationAdaptor_Send(adaptor, 0x10, p, (uint)hello.Length, &error);
        Console.WriteLine("send 10 \"hello\": {0}", error);
        Module1.BleCommunicationAdaptor_Receive(adaptor, answer, 6U, &error);
        Console.WriteLine("receive 6: {0} {1}", hex(answer, 6U), error);
        // The frame is 322 bytes: 8 bytes of text, a zero byte, 13 more bytes and 300 'x'
        // characters. The comparison shows whether the bytes past the zero come back too.
        byte[] frame = Encoding.ASCII.GetBytes("V2 frame\0with a zero, " + new string('x', 300));
        fixed (byte* p = frame)
            Module1.BleCommunicationAdaptor_Send2(adaptor, p, (uint)frame.Length, &error);
        Console.WriteLine("send2 {0} bytes: {1}", frame.Length, error);
        uint got = Module1.BleCommunicationAdaptor_Receive2(adaptor, answer, 1100U, &error);
        // SequenceEqual is true only when the same count of bytes comes back with the same
        // content.
        Console.WriteLine("receive2: {0} bytes {1}, same as sent: {2}", got, error, bytes(answer, got).SequenceEqual(frame));
        byte[] command = { 0x20, 0x07 };
        fixed (byte* p = command)
            Module1.BleCommunicationAdaptor_Write(adaptor, c_string(ha_service), c_string(ha_command), p, 2U, &error);
        Console.WriteLine("write command characteristic 20 07: {0}", error);
        uint n = Module1.BleCommunicationAdaptor_Read(adaptor, c_string(ha_service), c_string(ha_response), answer, 64U, &error);
        Console.WriteLine("read response characteristic: {0} {1}", hex(answer, n), error);
        n = Module1.BleCommunicationAdaptor_Read(adaptor, c_string(ha_service), c_string(ha_service), answer, 64U, &error);
        Console.WriteLine("read an unknown characteristic: {0} bytes {1}", n, error);

        Module1.BleCommunicationAdaptor_Disconnect(adaptor);
        Console.WriteLine("state: {0}", Module1.BleCommunicationAdaptor_GetState(adaptor));
        Module1.BleCommunicationAdaptor_Delete(adaptor);
        Console.WriteLine("adaptor deleted");

        // Sets the "App Version" entry of the dictionary reached at 12 bytes into the manager,
        // then asks CreateAdaptor again to print how it answers with that value.
        Module1.GetCentral((CentralRoot*)((byte*)manager + 12)).SystemInformation["App Version"] = "1.1.9";
        adaptor = Module1.CreateAdaptor(manager, c_string(found_address), &error);
        Console.WriteLine("with dongle App Version 1.1.9: adaptor {0}, {1}", adaptor == null ? "null" : "created", error);
        Module1.BleManager_DeleteSharedInstance(manager);
        // Both delegate blocks are freed only after the manager is deleted, so they stay valid
        // while registered.
        Marshal.FreeHGlobal((IntPtr)host);
        Marshal.FreeHGlobal((IntPtr)finder);
    }

    /// <summary>
    /// Called by native code through the registered pointer. It copies both C strings into managed
    /// strings.
    /// </summary>
    static unsafe void on_device_found(IntPtr context, sbyte* address, sbyte* name)
    {
        found_address = new string(address);
        Console.WriteLine("  manager delegate: found {0} \"{1}\"", found_address, new string(name));
    }
}
