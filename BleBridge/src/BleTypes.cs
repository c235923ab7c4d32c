// Types and helpers that the Noahlink Wireless and RSL10 parts of Module1 share.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>Result of an adaptor call, written through its BleError* argument.</summary>
internal enum BleError
{
    Ok = 0,
    Failure = 2,
    CharacteristicNotFound = 3,
    IncompatibleDongle = 4,
}

/// <summary>Connection state of an adaptor, kept in the adaptor and told to the host's delegate.</summary>
internal enum BleCommunicationAdaptorState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Disconnecting = 3,
    Error = 4,
}

internal enum cobs_error_e
{
    COBS_OK = 0,
    COBS_ERROR_OVERFLOW = 1,
    COBS_ERROR_INCOMPLETE = 2,
}

/// <summary>
/// COBS decoder state, used by offset: +0 output buffer (8-byte pointer), +8 position of the current
/// block, +12 bytes written, +16 code byte, +20 error, +24 buffer size.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct cobs_t { }

/// <summary>
/// What the adaptor calls back into its host, filled by the host: a value of its own handed back on
/// each call, and function pointers (Marshal.GetFunctionPointerForDelegate) for state changes and
/// received notifications. A zero pointer is skipped.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct BleCommunicationAdaptorDelegate
{
    public IntPtr context;
    public IntPtr on_state_changed;
    public IntPtr on_notification;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void state_changed_fn(IntPtr context, void* adaptor, BleCommunicationAdaptorState state);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void notification_fn(IntPtr context, void* adaptor, sbyte* service_uuid, sbyte* char_uuid, byte* data, uint n);
}

/// <summary>Handles a notifying characteristic of a connected device; each part adds its constructor.</summary>
internal partial class CharacteristicCallBack { }

/// <summary>Holds an adaptor's event handlers for its library's events; each part adds its constructor.</summary>
internal partial class AdaptorCallBacks { }

internal struct UuidRoot { int handle; }
internal struct SemaphoreRoot { int handle; }
internal struct AdaptorCallBacksRoot { int handle; }

internal partial class Module1
{
    /// <summary>Tells the host's delegate (if any) that the adaptor's state changed.</summary>
    internal static unsafe void notify_state(BleCommunicationAdaptorDelegate* d, void* adaptor, BleCommunicationAdaptorState state)
    {
        if (d != null && d->on_state_changed != IntPtr.Zero)
            Marshal.GetDelegateForFunctionPointer<BleCommunicationAdaptorDelegate.state_changed_fn>(d->on_state_changed)(d->context, adaptor, state);
    }

    /// <summary>Hands a notification's value to the host's delegate (if any), with the service and characteristic UUIDs.</summary>
    internal static unsafe void notify_value(BleCommunicationAdaptorDelegate* d, void* adaptor, string service, string characteristic, byte[] data)
    {
        if (d == null || d->on_notification == IntPtr.Zero)
            return;
        IntPtr s = Marshal.StringToHGlobalAnsi(service), c = Marshal.StringToHGlobalAnsi(characteristic);
        fixed (byte* p = data)
            Marshal.GetDelegateForFunctionPointer<BleCommunicationAdaptorDelegate.notification_fn>(d->on_notification)(d->context, adaptor, (sbyte*)s, (sbyte*)c, p, (uint)data.Length);
        Marshal.FreeHGlobal(s);
        Marshal.FreeHGlobal(c);
    }

    /// <summary>
    /// Feeds one byte (never the 0 delimiter) of a COBS frame into the decoder. The byte after a
    /// complete block is a code byte: a block whose code was below 0xFF ends in a 0 in the output.
    /// </summary>
    internal static unsafe void cobs_dec(cobs_t* c, byte b)
    {
        byte* buf = *(byte**)c;
        int* pos = (int*)((byte*)c + 8), count = (int*)((byte*)c + 12), error = (int*)((byte*)c + 20);
        byte* code = (byte*)c + 16;
        if (*error != 0)
            return;
        bool code_byte = *count - *pos == *code - 1;
        if (code_byte && (*code == 0 || *code == 0xFF))
        {
            *code = b;
            *pos = *count;
            return;
        }
        if (*count >= *(int*)((byte*)c + 24))
        {
            *error = (int)cobs_error_e.COBS_ERROR_OVERFLOW;
            return;
        }
        buf[(*count)++] = code_byte ? (byte)0 : b;
        if (code_byte)
        {
            *code = b;
            *pos = *count;
        }
    }

    /// <summary>The command byte followed by the n data bytes, as one packet.</summary>
    internal static unsafe byte[] command_packet(byte cmd, byte* data, uint n)
    {
        byte[] packet = new byte[n + 1];
        packet[0] = cmd;
        if (n > 0U)
            Marshal.Copy((IntPtr)data, packet, 1, (int)n);
        return packet;
    }

    /// <summary>The bytes cut into pieces of at most payload bytes, for writes of the max payload.</summary>
    internal static IEnumerable<byte[]> pieces(byte[] bytes, int payload)
    {
        for (int at = 0; at < bytes.Length; at += payload)
        {
            byte[] piece = new byte[Math.Min(payload, bytes.Length - at)];
            Array.Copy(bytes, at, piece, 0, piece.Length);
            yield return piece;
        }
    }

    /// <summary>Encodes n bytes as one COBS frame, ending with its 0 delimiter.</summary>
    internal static unsafe byte[] cobs_encode(byte* data, uint n)
    {
        List<byte> frame = new List<byte>((int)n + (int)n / 254 + 2) { 0 };
        int code_at = 0;
        for (uint i = 0; i < n; i++)
        {
            if (data[i] != 0)
                frame.Add(data[i]);
            if (data[i] == 0 || frame.Count - code_at == 0xFF)
            {
                frame[code_at] = (byte)(frame.Count - code_at);
                code_at = frame.Count;
                frame.Add(0);
            }
        }
        frame[code_at] = (byte)(frame.Count - code_at);
        frame.Add(0);
        return frame.ToArray();
    }
}
