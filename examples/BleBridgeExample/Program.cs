// Example host of the bridge: does the hearing-aid SDK's part with the bridge's entry points and
// prints what each step gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

static partial class Program
{
    /// <summary>
    /// Service and characteristic UUIDs for writing a setting and reading it back.
    /// </summary>
    const string service_uuid = "7a1e0001-6c4f-4d2b-9e3a-5b8c0d1f2e30";
    const string setting_uuid = "7a1e0005-6c4f-4d2b-9e3a-5b8c0d1f2e30";

    /// <summary>
    /// Static fields keep both delegates alive while native code holds their function pointers. The
    /// RSL10 part registers the same two.
    /// </summary>
    static readonly unsafe BleCommunicationAdaptorDelegate.state_changed_fn state_fn = on_state_changed;
    static readonly unsafe BleCommunicationAdaptorDelegate.notification_fn notification_fn = on_notification;

    /// <summary>Runs the Noahlink steps (args[0]: driver folder, default nlw/ beside the example), then the RSL10 steps.</summary>
    static void Main(string[] args)
    {
        // Each part returns early if its shared manager cannot be obtained, so RSL10 still runs
        // after a Noahlink failure.
        run_noahlink(args);
        run_rsl10(args);
    }

    /// <summary>
    /// A partial method declared without a body; its body is in the RSL10 part.
    /// </summary>
    static partial void run_rsl10(string[] args);

    static unsafe void run_noahlink(string[] args)
    {
        // The bridge keeps bonding identity files in the working directory: keep them beside the example.
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // The driver folder comes from args[0] when given, otherwise nlw under the example's base
        // directory.
        string nlw = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nlw");
        Console.WriteLine("== Noahlink Wireless, drivers in {0}", nlw);
        // One C string serves the manager and both adaptor creations.
        sbyte* path = c_string(nlw);
        void* manager = Module1.BleNoahLinkManager_GetSharedInstance(path);
        Console.WriteLine("shared manager: {0}", manager == null ? "none" : "open");
        if (manager == null)
            return;
        Module1.BleNoahLinkManager_StartScan(manager);
        Module1.BleNoahLinkManager_StopScan(manager);
        // The scan result is reached at 4 bytes into the manager; found lists addresses as
        // strings.
        List<string> found = Module1.GetScanResult((ScanResultRoot*)((byte*)manager + 4L)).found;
        Console.WriteLine("scan found: {0}", string.Join(", ", found));
        BleError error;
        // An address not seen in the scan, used only to print whether an adaptor is created for
        // it.
        void* unknown = Module1.BleNoahLinkCommunicationAdaptor_Create(c_string("00:11:22:33:44:55"), path, &error);
        Console.WriteLine("adaptor for unscanned 00:11:22:33:44:55: {0}", unknown == null ? "null" : "created");
        void* adaptor = Module1.BleNoahLinkCommunicationAdaptor_Create(c_string(found[0]), path, &error);
        Console.WriteLine("adaptor for {0}: {1}", found[0], adaptor == null ? "null" : "created");
        // Allocated in unmanaged memory so its address stays fixed while registered. It is freed
        // after the adaptor and manager are deleted.
        BleCommunicationAdaptorDelegate* host = (BleCommunicationAdaptorDelegate*)Marshal.AllocHGlobal(sizeof(BleCommunicationAdaptorDelegate));
        host->context = IntPtr.Zero;
        host->on_state_changed = Marshal.GetFunctionPointerForDelegate(state_fn);
        host->on_notification = Marshal.GetFunctionPointerForDelegate(notification_fn);
        Module1.BleNoahLinkCommunicationAdaptor_RegisterDelegate(adaptor, host);

        // Pass 1 connects, runs every exchange and disconnects. Pass 2 connects the same adaptor
        // again and disconnects at once, printing the states.
        for (int pass = 1; pass <= 2; pass++)
        {
            Console.WriteLine("-- connect #{0}", pass);
            Module1.BleNoahLinkCommunicationAdaptor_Connect(adaptor);
            Console.WriteLine("state: {0}", Module1.BleNoahLinkCommunicationAdaptor_GetState(adaptor));
            if (pass == 2)
            {
                Module1.BleNoahLinkCommunicationAdaptor_Disconnect(adaptor);
                Console.WriteLine("state: {0}", Module1.BleNoahLinkCommunicationAdaptor_GetState(adaptor));
                break;
            }
            Console.WriteLine("identity: {0}", new string(Module1.BleNoahLinkCommunicationAdaptor_Identity(adaptor)));
            Console.WriteLine("name: {0}", new string(Module1.BleNoahLinkCommunicationAdaptor_Name(adaptor)));
            Console.WriteLine("RSSI: {0}", Module1.BleNoahLinkCommunicationAdaptor_Rssi(adaptor));
            byte* maker = stackalloc byte[64];
            Console.WriteLine("manufacturing data: {0}", hex(maker, Module1.BleNoahLinkCommunicationAdaptor_ManufacturingData(adaptor, maker, 64U)));
            Console.WriteLine("supports V2: {0}, send2 MTU {1}", Module1.BleNoahLinkCommunicationAdaptor_SupportV2(adaptor), Module1.BleNoahLinkCommunicationAdaptor_Send2MTU(adaptor));

            // Command 0x01 carries 6 bytes: 0x10 followed by the five ASCII bytes of "hello".
            byte[] write = new byte[] { 0x10 }.Concat(Encoding.ASCII.GetBytes("hello")).ToArray();
            byte* answer = stackalloc byte[1100];
            fixed (byte* p = write)
                Module1.BleNoahLinkCommunicationAdaptor_Send(adaptor, 0x01, p, (uint)write.Length, &error);
            Console.WriteLine("send 01 {0}: {1}", hex(write), error);
            Module1.BleNoahLinkCommunicationAdaptor_Receive(adaptor, answer, 2U, &error);
            Console.WriteLine("receive 2: {0} {1}", hex(answer, 2U), error);
            // The 6-byte answer is printed whole in hex, then its last 5 bytes as ASCII after
            // skipping the first.
            byte* read = stackalloc byte[] { 0x10, 5 };
            Module1.BleNoahLinkCommunicationAdaptor_Send(adaptor, 0x02, read, 2U, &error);
            Console.WriteLine("send 02 10 05: {0}", error);
            Module1.BleNoahLinkCommunicationAdaptor_Receive(adaptor, answer, 6U, &error);
            Console.WriteLine("receive 6: {0} \"{1}\" {2}", hex(answer, 6U), Encoding.ASCII.GetString(bytes(answer + 1, 5U)), error);

            byte[] frame = Encoding.ASCII.GetBytes("V2 frame\0with a zero, " + new string('x', 300));
            fixed (byte* p = frame)
                Module1.BleNoahLinkCommunicationAdaptor_Send2(adaptor, p, (uint)frame.Length, &error);
            Console.WriteLine("send2 {0} bytes: {1}", frame.Length, error);
            uint got = Module1.BleNoahLinkCommunicationAdaptor_Receive2(adaptor, answer, 1100U, &error);
            Console.WriteLine("receive2: {0} bytes {1}, same as sent: {2}", got, error, bytes(answer, got).SequenceEqual(frame));

            // Written to the setting characteristic, then read back from it; the read prints the n
            // bytes returned as text.
            byte[] setting = Encoding.ASCII.GetBytes("volume=7");
            fixed (byte* p = setting)
                Module1.BleNoahLinkCommunicationAdaptor_Write(adaptor, c_string(service_uuid), c_string(setting_uuid), p, (uint)setting.Length, &error);
            Console.WriteLine("write setting \"volume=7\": {0}", error);
            uint n = Module1.BleNoahLinkCommunicationAdaptor_Read(adaptor, c_string(service_uuid), c_string(setting_uuid), answer, 64U, &error);
            Console.WriteLine("read setting: \"{0}\" {1}", Encoding.ASCII.GetString(bytes(answer, n)), error);

            Module1.BleNoahLinkCommunicationAdaptor_Disconnect(adaptor);
            Console.WriteLine("state: {0}", Module1.BleNoahLinkCommunicationAdaptor_GetState(adaptor));
        }
        // Deleted only after both passes, since pass 2 reuses the adaptor.
        Module1.BleNoahLinkCommunicationAdaptor_Delete(adaptor);
        Module1.BleNoahLinkManager_DeleteSharedInstance(manager);
        Marshal.FreeHGlobal((IntPtr)host);
        Console.WriteLine("adaptor and manager deleted");
    }

    /// <summary>
    /// Prints each state change; context is IntPtr.Zero, as set at registration.
    /// </summary>
    static unsafe void on_state_changed(IntPtr context, void* adaptor, BleCommunicationAdaptorState state)
    {
        Console.WriteLine("  delegate: state {0}", state);
    }

    static unsafe void on_notification(IntPtr context, void* adaptor, sbyte* service, sbyte* characteristic, byte* data, uint n)
    {
        Console.WriteLine("  delegate: notification {0}: {1}", new string(characteristic), hex(data, n));
    }

    /// <summary>
    /// Each call allocates a new unmanaged, zero-terminated ANSI copy of s.
    /// </summary>
    static unsafe sbyte* c_string(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);

    /// <summary>
    /// Copies n bytes from native memory into a new managed array; n is cast to int for
    /// Marshal.Copy.
    /// </summary>
    static unsafe byte[] bytes(byte* p, uint n)
    {
        byte[] b = new byte[n];
        Marshal.Copy((IntPtr)p, b, 0, (int)n);
        return b;
    }

    static unsafe string hex(byte* p, uint n) => hex(bytes(p, n));

    /// <summary>
    /// BitConverter joins bytes with dashes, which become spaces, so { 0x20, 0x07 } gives "20 07".
    /// </summary>
    static string hex(byte[] b) => BitConverter.ToString(b).Replace('-', ' ');
}
