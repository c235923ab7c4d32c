using System;

namespace Lanvotia
{
    /// <summary>
    /// Machine code of this computer, built from what .NET reads of it without WMI or the registry.
    /// </summary>
    public static class Machineinfo
    {
        public static string GetComputerInfo()
        {
            string info = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.Platform + "|" + Environment.Is64BitOperatingSystem;
            return new Encrypthelper().EncryptString(info).Substring(0, 24);
        }
    }
}
