using System;
using System.Runtime.InteropServices;

namespace Lanvotia
{
    /// <summary>
    /// Detect steps of one ear, in the order detect_ha runs them.
    /// </summary>
    public enum OP_STATE
    {
        OP_CLOSE,
        OP_OPEN,
        OP_WHICHCHIP,
        OP_INIT
    }

    /// <summary>
    /// Cached copy of one device parameter.
    /// </summary>
    public class HAParameter
    {
        public string name;
        public string title;
        public string unit;
        public int param_type;
        public string description;
        public int param_value;
        public double param_dblvalue;
        public bool param_boolvalue;
        public string[] arr_options;
    }

    /// <summary>
    /// Cached parameters of one memory (-2 is the system memory).
    /// </summary>
    public class HAMemory
    {
        public int mem_idx;
        public HAParameter[] arr_parameters;
    }

    /// <summary>
    /// Audiogram as it is kept in the manufacturer data block: AC, BC and UCL of the 13 frequencies.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Scratch_ag
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        public byte[] arr_ac;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        public byte[] arr_bc;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        public byte[] arr_uc;
    }

    /// <summary>
    /// One EQ band as an EqUserControl shows it.
    /// </summary>
    public class Eqdata
    {
        public string str_freq = "";
        public string str_gain = "";
    }

    /// <summary>
    /// Copies a marshalled structure to bytes and back.
    /// </summary>
    public static class Convertstruct
    {
        public static byte[] StructureToByte(object structure)
        {
            int size = Marshal.SizeOf(structure);
            byte[] buffer = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(structure, ptr, false);
                Marshal.Copy(ptr, buffer, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return buffer;
        }

        public static T ByteToStructure<T>(byte[] data, int offset)
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(data, offset, ptr, size);
                return (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
