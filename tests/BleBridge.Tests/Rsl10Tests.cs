/*
 * Tests the RSL10 side of the bridge through Module1, using the Arendi BLE library objects on the
 * machine's first serial port. One test runs the whole path: register a manager delegate and scan,
 * create an adaptor for the known address, register state and notification callbacks, connect,
 * read identity data, exchange v1 and v2 frames, and disconnect. The other tests check single
 * pieces by writing fields at fixed offsets into raw memory or into the shared manager. These
 * pieces are the dongle version check, the payload computation, port name matching and the
 * per-characteristic notification hooks.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Arendi.BleLibrary;
using Arendi.BleLibrary.Local;
using Arendi.BleLibrary.Remote;
using Xunit;

namespace BleBridge.Tests
{
    /// <summary>The RSL10 part over the Arendi stand-in: its dongle on the machine's first COM port and its hearing aid.</summary>
    public unsafe class Rsl10Tests
    {
        const string aid = "D0:0C:4A:1E:22:7F";
        const string ha_service = "32b21b6c-5f81-4820-91e3-56f01522c37a";
        /// <summary>
        /// Read once, when the class is first used; with no serial port present the index throws
        /// and every test fails.
        /// </summary>
        static readonly string port = SerialPort.GetPortNames()[0];

        static sbyte* c_string(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);

        /// <summary>
        /// The shared manager is opened on that port and returned again on each call.
        /// </summary>
        static Rsl10Manager* shared_manager() => (Rsl10Manager*)Module1.BleManager_GetRsl10SharedInstance(c_string(port));

        static byte[] bytes(byte* p, uint n)
        {
            byte[] b = new byte[n];
            // Copies n bytes out of native memory, where n comes from the native return values.
            Marshal.Copy((IntPtr)p, b, 0, (int)n);
            return b;
        }

        [Fact]
        public void rsl10_scan_connect_send_receive_disconnect_through_the_entry_points()
        {
            Rsl10Manager* manager = shared_manager();
            List<string> found = new List<string>();
            BleManagerDelegate.device_found_fn found_fn = (context, address, name) => found.Add(new string(address) + " " + new string(name));
            BleManagerDelegate finder = new BleManagerDelegate { on_device_found = Marshal.GetFunctionPointerForDelegate(found_fn) };
            Module1.BleManager_RegisterDelegate(manager, &finder);
            Module1.BleManager_StartScan(manager);
            Module1.BleManager_StopScan(manager);
            // Unregistered straight after the scan so that no later scan calls into found_fn.
            Module1.BleManager_RegisterDelegate(manager, null);
            // Each device found is reported as its address followed by its name.
            Assert.Equal(new[] { aid + " RSL10 HA" }, found);

            // Starts as Failure, so the Ok checked later must have been written by the calls.
            BleError error = BleError.Failure;
            void* adaptor = Module1.CreateAdaptor(manager, c_string(aid), &error);
            List<string> told = new List<string>();
            BleCommunicationAdaptorDelegate.state_changed_fn state_fn = (context, a, state) => told.Add(state.ToString());
            BleCommunicationAdaptorDelegate.notification_fn value_fn = (context, a, service, characteristic, data, n) =>
                told.Add(new string(characteristic) + " " + Encoding.ASCII.GetString(bytes(data, n)));
            BleCommunicationAdaptorDelegate host = new BleCommunicationAdaptorDelegate
            {
                on_state_changed = Marshal.GetFunctionPointerForDelegate(state_fn),
                on_notification = Marshal.GetFunctionPointerForDelegate(value_fn),
            };
            Module1.BleCommunicationAdaptor_RegisterDelegate(adaptor, &host);
            Module1.BleCommunicationAdaptor_Connect(adaptor);
            Assert.Equal(new[] { "Connecting", "Connected" }, told);
            // After connect, offset 376 holds 244, the same field the payload test fills through
            // UpdateDataLength.
            Assert.Equal(244, *(int*)((byte*)adaptor + 376));
            Assert.Equal(aid, new string(Module1.BleCommunicationAdaptor_Identity(adaptor)));
            Assert.Equal("RSL10 HA", new string(Module1.BleCommunicationAdaptor_Name(adaptor)));
            Assert.Equal(-58, Module1.BleCommunicationAdaptor_Rssi(adaptor));
            byte* maker = stackalloc byte[4];
            // ManufacturingData returns the number of bytes copied, capped at 4, and bytes() reads
            // exactly that many.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xD0, 0x0C }, bytes(maker, Module1.BleCommunicationAdaptor_ManufacturingData(adaptor, maker, 4U)));
            Assert.True(Module1.BleCommunicationAdaptor_SupportV2(adaptor));

            byte* answer = stackalloc byte[700];
            byte[] hello = Encoding.ASCII.GetBytes("hello");
            fixed (byte* p = hello)
                Module1.BleCommunicationAdaptor_Send(adaptor, (byte)'>', p, 5U, &error);
            Module1.BleCommunicationAdaptor_Receive(adaptor, answer, 6U, &error);
            Assert.Equal(BleError.Ok, error);
            Assert.Equal(">hello", Encoding.ASCII.GetString(bytes(answer, 6U)));
            // The echo also arrives as a notification on this characteristic and is recorded by
            // value_fn after the state entries.
            Assert.Equal("62375654-1a7a-4701-9346-dfd02b69835a >hello", told.Last());
            // The frame contains a zero byte and is more than 600 bytes long, longer than one 244
            // payload; Receive2 must return it whole into the 700-byte buffer.
            byte[] frame = Encoding.ASCII.GetBytes("zero\0then " + new string('x', 600));
            fixed (byte* p = frame)
                Module1.BleCommunicationAdaptor_Send2(adaptor, p, (uint)frame.Length, &error);
            uint got = Module1.BleCommunicationAdaptor_Receive2(adaptor, answer, 700U, &error);
            Assert.Equal(BleError.Ok, error);
            Assert.Equal(frame, bytes(answer, got));

            Module1.BleCommunicationAdaptor_Disconnect(adaptor);
            Assert.Equal(BleCommunicationAdaptorState.Disconnected, Module1.BleCommunicationAdaptor_GetState(adaptor));
            Module1.BleCommunicationAdaptor_Delete(adaptor);
            // Native code holds function pointers to these delegates, so they are kept alive until
            // after Delete.
            GC.KeepAlive(found_fn);
            GC.KeepAlive(state_fn);
            GC.KeepAlive(value_fn);
        }

        [Fact]
        public void dongle_must_be_the_version_required_or_newer_unless_it_reports_none()
        {
            Rsl10Manager* manager = shared_manager();
            // The dongle's system information is read from the central object at offset 12 in the
            // manager, and the test edits that dictionary in place.
            IDictionary<string, string> info = Module1.GetCentral((CentralRoot*)((byte*)manager + 12)).SystemInformation;
            string kept = info["App Version"];
            try
            {
                info["App Version"] = "1.1.9";
                BleError error = BleError.Ok;
                // Version 1.1.9 makes CreateAdaptor return null and set IncompatibleDongle, while
                // 1.2.0 passes.
                Assert.True(Module1.CreateAdaptor(manager, c_string(aid), &error) == null);
                Assert.Equal(BleError.IncompatibleDongle, error);
                info["App Version"] = "1.2.0";
                Assert.True(Module1.IsDongleCompatible(manager));
                // With no version entry at all, the dongle is accepted.
                info.Remove("App Version");
                Assert.True(Module1.IsDongleCompatible(manager));
            }
            finally
            {
                // Restored so that later tests see the real version.
                info["App Version"] = kept;
            }
        }

        [Fact]
        public void max_payload_comes_from_the_mtu_over_the_smaller_data_length()
        {
            // A bare 3420-byte block serves as the adaptor, with the MTU 247 written at offset 364
            // before the call.
            byte* a = (byte*)Marshal.AllocHGlobal(3420);
            *(int*)(a + 364) = 247;
            Module1.UpdateDataLength((Rsl10Adaptor*)a, 251, 28);
            // With MTU 247 and lengths 251 and 28, the call stores 28 and 251 at 368 and 372, and
            // 244 (three less than the MTU) at 376.
            Assert.Equal(new[] { 28, 251, 244 }, new[] { *(int*)(a + 368), *(int*)(a + 372), *(int*)(a + 376) });
            Marshal.FreeHGlobal((IntPtr)a);
        }

        [Fact]
        public void port_names_compare_without_case()
        {
            // The upper-cased name still matches, while a name with an extra digit does not, so
            // the match is exact apart from case.
            Assert.True(Module1.IsPortAvailable(null, c_string(port.ToUpperInvariant())));
            Assert.False(Module1.IsPortAvailable(null, c_string(port + "9")));
        }

        [Fact]
        public void only_notifying_characteristics_get_a_callback()
        {
            Central central = new Central(port);
            IPeripheral peripheral = null;
            // StartScan has to raise PeripheralDiscovered before it returns, or peripheral is
            // still null on the next line.
            central.PeripheralDiscovered += (s, e) => peripheral = e.Peripheral;
            central.StartScan();
            peripheral.Connect();
            // Bonding and service discovery happen before callbacks are registered, so the
            // peripheral's services are known.
            central.BondManager.Bond(peripheral);
            peripheral.DiscoverServices();
            List<string> notified = new List<string>();
            BleCommunicationAdaptorDelegate.notification_fn value_fn = (context, a, service, characteristic, data, n) => notified.Add(new string(characteristic));
            BleCommunicationAdaptorDelegate host = new BleCommunicationAdaptorDelegate { on_notification = Marshal.GetFunctionPointerForDelegate(value_fn) };
            // Raw adaptor block: the delegate pointer is placed at offset 3404 and a callback list
            // is allocated at offset 96 before registering.
            byte* adaptor = (byte*)Marshal.AllocHGlobal(3420);
            *(BleCommunicationAdaptorDelegate**)(adaptor + 3404) = &host;
            Module1.AllocCallbackList((CharacteristicCallBackListRoot*)(adaptor + 96));

            Module1.RegisterCharacteristicCallbacks((Rsl10Adaptor*)adaptor, peripheral);
            // Two characteristics received a callback entry.
            Assert.Equal(2, Module1.GetCallbackList((CharacteristicCallBackListRoot*)(adaptor + 96)).Count);
            // Writing 1 to this characteristic of the hearing-aid service makes the aid notify,
            // and the delegate is told about only the 62375654 characteristic.
            peripheral.FindService(new Uuid(ha_service)).GetCharacteristic(new Uuid("4628e4ff-830d-4652-9852-f126fda2d1fa")).Write(new byte[] { 1 });
            Assert.Equal(new[] { "62375654-1a7a-4701-9346-dfd02b69835a" }, notified);
            // The list is freed before the block that holds it.
            Module1.FreeCallbackList((CharacteristicCallBackListRoot*)(adaptor + 96));
            Marshal.FreeHGlobal((IntPtr)adaptor);
            GC.KeepAlive(value_fn);
        }
    }
}
