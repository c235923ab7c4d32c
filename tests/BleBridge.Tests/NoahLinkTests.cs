/*
 * Drives the Noahlink Wireless manager and adaptor entry points of Module1 from xunit and checks
 * the results against the dongle object the manager exposes and its HearingAid. xunit builds a new
 * instance for each test. The constructor gets the shared manager, scans so the aid's address is
 * known, creates an adaptor for that address, hooks a state callback that appends to a static
 * list, and deletes the aid's identity file so the test starts unbonded. The connect, send and
 * receive helpers assert success as they go. Dispose disconnects if needed, deletes the adaptor,
 * and then frees the callback block, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Nibelung.CPD;
using Nibelung.CPD.Device;
using Xunit;

/// <summary>
/// Noahlink Wireless part of the bridge, through its entry points, against the Nibelung stand-in
/// (its dongle and hearing aid). The dongle library lies beside the tests, so that folder is the driver folder.
/// </summary>
public unsafe class NoahLinkTests : IDisposable
{
    /// <summary>
    /// Each state the adaptor reports is appended here in order, and the constructor clears the
    /// list, so a test sees only the transitions its own calls raise.
    /// </summary>
    static readonly List<BleCommunicationAdaptorState> states = new List<BleCommunicationAdaptorState>();
    /// <summary>
    /// Kept in a static field so the delegate behind the function pointer handed to native code is
    /// not collected while an adaptor can still call it.
    /// </summary>
    static readonly BleCommunicationAdaptorDelegate.state_changed_fn on_state = (context, adaptor, state) => states.Add(state);

    readonly sbyte* nlw = c_string(AppDomain.CurrentDomain.BaseDirectory);
    readonly void* manager;
    readonly void* adaptor;
    readonly CPDevice dongle;
    readonly HearingAid aid;
    readonly BleCommunicationAdaptorDelegate* host;

    public NoahLinkTests()
    {
        manager = Module1.BleNoahLinkManager_GetSharedInstance(nlw);
        dongle = (CPDevice)Module1.GetCpDevice((CpDeviceRoot*)manager);
        aid = dongle.HearingAid;
        // The scan has to run before the adaptor is created, because Create returns null for an
        // address the scan has not found (see the first test).
        Module1.BleNoahLinkManager_StartScan(manager);
        Module1.BleNoahLinkManager_StopScan(manager);
        BleError e;
        adaptor = Module1.BleNoahLinkCommunicationAdaptor_Create(c_string(aid.Address), nlw, &e);
        // The delegate block lives in unmanaged memory so its address stays fixed while the
        // adaptor holds it.
        host = (BleCommunicationAdaptorDelegate*)Marshal.AllocHGlobal(sizeof(BleCommunicationAdaptorDelegate));
        *host = new BleCommunicationAdaptorDelegate { on_state_changed = Marshal.GetFunctionPointerForDelegate(on_state) };
        Module1.BleNoahLinkCommunicationAdaptor_RegisterDelegate(adaptor, host);
        // Removing the identity file makes the first connect in each test bond afresh.
        File.Delete(Module1.GetIdentityFilePath(aid));
        // Cleared after creation and registration, so only the states raised by the test itself
        // are compared.
        states.Clear();
    }

    public void Dispose()
    {
        // Some tests disconnect or end in the error state themselves, so Disconnect runs only
        // while the aid still reports a link.
        if (aid.Connected)
            Module1.BleNoahLinkCommunicationAdaptor_Disconnect(adaptor);
        Module1.BleNoahLinkCommunicationAdaptor_Delete(adaptor);
        // Freed only after the adaptor is deleted, so the adaptor never holds a pointer into
        // released memory.
        Marshal.FreeHGlobal((IntPtr)host);
    }

    /// <summary>
    /// Copies the string into unmanaged ANSI memory for the native char* parameters.
    /// </summary>
    static sbyte* c_string(string s) => (sbyte*)Marshal.StringToHGlobalAnsi(s);

    void connect()
    {
        Module1.BleNoahLinkCommunicationAdaptor_Connect(adaptor);
        Assert.Equal(BleCommunicationAdaptorState.Connected, Module1.BleNoahLinkCommunicationAdaptor_GetState(adaptor));
    }

    void send(byte cmd, params byte[] data)
    {
        BleError e;
        fixed (byte* p = data)
            Module1.BleNoahLinkCommunicationAdaptor_Send(adaptor, cmd, p, (uint)data.Length, &e);
        Assert.Equal(BleError.Ok, e);
    }

    byte[] receive(uint n)
    {
        byte[] data = new byte[n];
        BleError e;
        fixed (byte* p = data)
            Module1.BleNoahLinkCommunicationAdaptor_Receive(adaptor, p, n, &e);
        Assert.Equal(BleError.Ok, e);
        return data;
    }

    [Fact]
    public void Manager_scans_and_creates_an_adaptor_only_for_a_scanned_address()
    {
        // The shared instance ignores a later folder argument and hands back the same manager.
        Assert.True(manager == Module1.BleNoahLinkManager_GetSharedInstance(c_string("/elsewhere")));
        // The scan result sits at offset 4 in the manager; after the constructor's scan it holds
        // only the aid's address.
        Assert.Equal(new[] { aid.Address }, Module1.GetScanResult((ScanResultRoot*)((byte*)manager + 4L)).found);
        BleError e;
        // An address the scan never reported gets no adaptor.
        Assert.True(Module1.BleNoahLinkCommunicationAdaptor_Create(c_string("00:11:22:33:44:55"), nlw, &e) == null);
        void* second = Module1.BleNoahLinkCommunicationAdaptor_Create(c_string(aid.Address), nlw, &e);
        Assert.True(second != null);
        Assert.Equal(BleError.Ok, e);
        // A second adaptor for the same address can exist beside the one from the constructor, and
        // it starts Disconnected.
        Assert.Equal(BleCommunicationAdaptorState.Disconnected, Module1.BleNoahLinkCommunicationAdaptor_GetState(second));
        Module1.BleNoahLinkCommunicationAdaptor_Delete(second);
    }

    [Fact]
    public void Adaptor_connects_talks_v1_and_v2_and_disconnects()
    {
        connect();
        Assert.Equal(new[] { BleCommunicationAdaptorState.Connecting, BleCommunicationAdaptorState.Connected }, states.ToArray());
        Assert.Equal(aid.Address, new string(Module1.BleNoahLinkCommunicationAdaptor_Identity(adaptor)));
        Assert.Equal(aid.Name, new string(Module1.BleNoahLinkCommunicationAdaptor_Name(adaptor)));
        Assert.Equal(aid.RSSI, Module1.BleNoahLinkCommunicationAdaptor_Rssi(adaptor));
        byte* buf = stackalloc byte[1100];
        // ManufacturingData returns the number of bytes copied, capped here by the limit of 4
        // passed in.
        Assert.Equal(4U, Module1.BleNoahLinkCommunicationAdaptor_ManufacturingData(adaptor, buf, 4U));
        Assert.Equal(aid.ManufacturerData.Take(4), new[] { buf[0], buf[1], buf[2], buf[3] });
        // The int at offset 356 is the field the max-payload test also reads; after a normal
        // connect it holds 244.
        Assert.Equal(244, *(int*)((byte*)adaptor + 356L));

        // Two v1 commands go out before a single receive, and the six bytes read back are the
        // aid's answer to both.
        send(0x01, 0x20, 7, 8, 9);
        send(0x02, 0x20, 3);
        Assert.Equal(new byte[] { 0x01, 0x00, 0x02, 7, 8, 9 }, receive(6U));

        Assert.True(Module1.BleNoahLinkCommunicationAdaptor_SupportV2(adaptor));
        BleError e;
        // The values cycle 0 to 6, so the 600-byte frame contains zero bytes and is longer than
        // the 244 payload, yet Receive2 must return it whole.
        byte[] frame = Enumerable.Range(0, 600).Select(i => (byte)(i % 7)).ToArray();
        fixed (byte* p = frame)
            Module1.BleNoahLinkCommunicationAdaptor_Send2(adaptor, p, (uint)frame.Length, &e);
        Assert.Equal(BleError.Ok, e);
        // buf has 1100 bytes, enough room for the 600-byte echo; n is the length of the frame
        // received.
        uint n = Module1.BleNoahLinkCommunicationAdaptor_Receive2(adaptor, buf, 1100U, &e);
        Assert.Equal(BleError.Ok, e);
        Assert.Equal(frame, Enumerable.Range(0, (int)n).Select(i => buf[i]).ToArray());

        byte* value = stackalloc byte[] { 5, 6 };
        // A Write followed by a Read on the setting characteristic round-trips the two bytes.
        Module1.BleNoahLinkCommunicationAdaptor_Write(adaptor, c_string(HearingAid.ServiceUuid), c_string(HearingAid.SettingUuid), value, 2U, &e);
        Assert.Equal(BleError.Ok, e);
        Assert.Equal(2U, Module1.BleNoahLinkCommunicationAdaptor_Read(adaptor, c_string(HearingAid.ServiceUuid), c_string(HearingAid.SettingUuid), buf, 10U, &e));
        Assert.Equal(new byte[] { 5, 6 }, new[] { buf[0], buf[1] });

        Module1.BleNoahLinkCommunicationAdaptor_Disconnect(adaptor);
        Assert.Equal(BleCommunicationAdaptorState.Disconnected, Module1.BleNoahLinkCommunicationAdaptor_GetState(adaptor));
        // Disconnect also ends the link as seen from the aid.
        Assert.False(aid.Connected);
    }

    [Fact]
    public void Second_connect_skips_bonding_through_the_identity_file()
    {
        connect();
        string path = Module1.GetIdentityFilePath(aid);
        // The first connect bonds and writes the identity file.
        string bonded = File.ReadAllText(path);
        // The identity loaded from that file resolves on the aid with result 0.
        Assert.Equal(0, aid.ResolveDeviceIdentity(Module1.LoadDeviceIdentity(aid)));
        Module1.BleNoahLinkCommunicationAdaptor_Disconnect(adaptor);
        connect();
        // The file is unchanged after the second connect, so bonding was not repeated.
        Assert.Equal(bonded, File.ReadAllText(path));
    }

    [Fact]
    public void Usb_removal_sets_error_then_disconnected_and_ends_a_receive2_wait()
    {
        connect();
        // Cleared after connecting so that only the states raised by the removal are compared.
        states.Clear();
        try
        {
            dongle.Unplug();
            Assert.Equal(new[] { BleCommunicationAdaptorState.Error, BleCommunicationAdaptorState.Disconnected }, states.ToArray());
            byte* buf = stackalloc byte[16];
            BleError e;
            // After the removal, Receive2 returns 0 bytes and Failure instead of going on waiting.
            Assert.Equal(0U, Module1.BleNoahLinkCommunicationAdaptor_Receive2(adaptor, buf, 16U, &e));
            Assert.Equal(BleError.Failure, e);
        }
        finally
        {
            // Plugged back in inside finally, so later tests still find the dongle even when an
            // assertion above fails.
            dongle.Plug();
        }
    }

    [Fact]
    public void Without_a_dongle_the_shared_instance_is_null_and_a_later_call_opens_it()
    {
        // The shared instance is deleted first, so the next GetSharedInstance has to open the
        // dongle again.
        Module1.BleNoahLinkManager_DeleteSharedInstance(manager);
        dongle.Unplug();
        try
        {
            Assert.True(Module1.BleNoahLinkManager_GetSharedInstance(nlw) == null);
        }
        finally
        {
            dongle.Plug();
        }
        Assert.True(Module1.BleNoahLinkManager_GetSharedInstance(nlw) != null);
    }

    [Fact]
    public void Max_payload_keeps_whole_link_packets_of_the_smaller_length()
    {
        connect();
        // Data lengths 251 and 27 lower the value at offset 356 to 236, below the 244 set by
        // connect.
        Module1.AdaptorComputeMaxPayload((NoahLinkAdaptor*)adaptor, 251, 27);
        Assert.Equal(236, *(int*)((byte*)adaptor + 356L));
    }

    [Fact]
    public void Receive_reads_until_exactly_n_bytes_and_drops_the_rest_of_the_last_read()
    {
        connect();
        // Only 2 bytes of the first command's answer are read before the second command goes out.
        send(0x01, 0, 1, 2, 3);
        receive(2U);
        send(0x02, 0, 255);
        // The 256-byte answer comes in reads of MTU - 1 = 246 bytes: the second read's last 6 bytes are dropped.
        Assert.Equal(new byte[] { 0x02, 1, 2, 3, 0 }, receive(250U).Take(5));
        byte* buf = stackalloc byte[8];
        BleError e;
        // Afterwards the answer characteristic reads back 0 bytes with Ok, so the dropped bytes
        // are not left waiting there.
        Assert.Equal(0U, Module1.BleNoahLinkCommunicationAdaptor_Read(adaptor, c_string(HearingAid.ServiceUuid), c_string(HearingAid.AnswerUuid), buf, 8U, &e));
        Assert.Equal(BleError.Ok, e);
    }

    [Fact]
    public void Receive_with_nothing_to_read_sets_the_error_state()
    {
        connect();
        byte* buf = stackalloc byte[4];
        BleError e;
        // Nothing has been sent, so there is nothing to receive.
        Module1.BleNoahLinkCommunicationAdaptor_Receive(adaptor, buf, 4U, &e);
        Assert.Equal(BleError.Failure, e);
        Assert.Equal(BleCommunicationAdaptorState.Error, Module1.BleNoahLinkCommunicationAdaptor_GetState(adaptor));
        Assert.Equal("0 length cmd_recv length", new string(Module1.BleNoahLinkCommunicationAdaptor_GetErrorDescription(adaptor)));
        // In the Error state Name returns null.
        Assert.True(Module1.BleNoahLinkCommunicationAdaptor_Name(adaptor) == null);
    }

    [Fact]
    public void Cobs_dec_finish_takes_a_complete_frame_and_refuses_an_incomplete_one()
    {
        byte* out_ = stackalloc byte[8];
        cobs_t c;
        Module1.cobs_init(&c, out_, 8U);
        // Traced decode: code 0x02 means one data byte followed by a zero, so 02 11 gives 11 00;
        // the last group 02 22 gives 22 and its trailing zero is not emitted, for 3 bytes in all.
        foreach (byte b in new byte[] { 0x02, 0x11, 0x02, 0x22 })
            Module1.cobs_dec(&c, b);
        Assert.Equal(3U, Module1.cobs_dec_finish(&c));
        Assert.Equal(new byte[] { 0x11, 0x00, 0x22 }, new[] { out_[0], out_[1], out_[2] });

        Module1.cobs_init(&c, out_, 8U);
        // Code 0x03 promises two data bytes but only one follows, so finish returns 0 and the
        // error is reported as incomplete.
        foreach (byte b in new byte[] { 0x03, 0x11 })
            Module1.cobs_dec(&c, b);
        Assert.Equal(0U, Module1.cobs_dec_finish(&c));
        Assert.Equal(cobs_error_e.COBS_ERROR_INCOMPLETE, Module1.cobs_error(&c));
    }

    [Fact]
    public void Connect_tries_four_times_then_sets_the_error_state()
    {
        int before = aid.ConnectAttempts;
        // While the aid is out of range every connect attempt fails; InRange is set back in
        // finally so later tests can connect.
        aid.InRange = false;
        try
        {
            Module1.BleNoahLinkCommunicationAdaptor_Connect(adaptor);
        }
        finally
        {
            aid.InRange = true;
        }
        Assert.Equal(4, aid.ConnectAttempts - before);
        Assert.Equal(BleCommunicationAdaptorState.Error, Module1.BleNoahLinkCommunicationAdaptor_GetState(adaptor));
        // The error description carries the name of the exception type raised by the dongle
        // library.
        Assert.Contains("CPDException", new string(Module1.BleNoahLinkCommunicationAdaptor_GetErrorDescription(adaptor)));
    }
}
