/*
 * Contract for registry tasks: removing specific entries, testing whether keys exist, reading
 * values from 64-bit views and getting the installed IIS version.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Interfaces
{
    public interface IRegistryHelper
    {
        void RemoveSiIdRegistryEntries();

        bool CheckSoftwareRegistryKeyExists(string softwareSubKey);

        int GetInstalledIisVersion();

        /// <summary>
        /// Returns object because registry values come in several types, so callers must cast.
        /// </summary>
        object GetValueFrom64BitSoftwareRegistry(string softwareSubKey, string valueName);

        void RemoveDynamicUiRegistryEntry();

        object GetValueFrom64BitLocalMachineRegistry(string systemSubKey, string valueName);
    }
}
