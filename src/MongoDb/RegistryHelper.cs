/*
 * Reads and deletes keys under the local machine hive of the Windows registry. Each method opens
 * its own base key and disposes it on return, so the methods share no state and can run in any
 * order. Both removals pass false, so a missing key raises no error.
 */
using Microsoft.Win32;
using Siemens.SiPass.Utility.CredentialChangeTool.Interfaces;

namespace Siemens.SiPass.Utility.CredentialChangeTool.MongoDb
{
    public class RegistryHelper : IRegistryHelper
    {
        public const string SiIdRegistrySubKey = @"SOFTWARE\Siemens\SiID";

        /// <summary>
        /// Deletes the whole SiID tree in the 64-bit view, which also removes the DynamicUI child
        /// that the next method deletes on its own.
        /// </summary>
        public void RemoveSiIdRegistryEntries()
        {
            using RegistryKey baseKey =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            baseKey.DeleteSubKeyTree(SiIdRegistrySubKey, false);
        }

        public void RemoveDynamicUiRegistryEntry()
        {
            using RegistryKey baseKey =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            baseKey.DeleteSubKeyTree(@$"{RegistryHelper.SiIdRegistrySubKey}\DynamicUI", false);
        }

        public bool CheckSoftwareRegistryKeyExists(string softwareSubKey)
        {
            // The 64-bit view is checked only when the 32-bit view lacks Software\<name>.
            return CheckSubKeyExistsIn(RegistryView.Registry32, softwareSubKey) ||
                   CheckSubKeyExistsIn(RegistryView.Registry64, softwareSubKey);
        }

        public int GetInstalledIisVersion()
        {
            const string iisRegistrySubKeyName = "Parameters";
            const string iisRegistrySubKey = @$"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\W3SVC\{iisRegistrySubKeyName}";
            const string iisVersionValueName = "MajorVersion";
            
            // GetValue returns the default 0 when the value is missing and null when the key is
            // missing, so both cases give 0.
            return (int)(Registry.GetValue(iisRegistrySubKey, iisVersionValueName, 0) ?? 0);
        }

        private static bool CheckSubKeyExistsIn(RegistryView registryView, string softwareSubKey)
        {
            using RegistryKey baseKey =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            using RegistryKey subKey = baseKey.OpenSubKey($@"Software\{softwareSubKey}");
            return subKey != null;
        }

        public object? GetValueFrom64BitSoftwareRegistry(string softwareSubKey, string valueName)
        {
            using RegistryKey? baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey subKey = baseKey.OpenSubKey(@$"Software\{softwareSubKey}");
            // Null when either the subkey or the value is missing.
            return subKey?.GetValue(valueName);
        }

        public object? GetValueFrom64BitLocalMachineRegistry(string systemSubKey, string valueName)
        {
            using RegistryKey? baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            using RegistryKey subKey = baseKey.OpenSubKey(@$"System\{systemSubKey}");
            // The default view follows the bitness of the running process, and the path starts at
            // System rather than Software.
            return subKey?.GetValue(valueName);
        }
    }
}
