/*
 * Reads the install folder from the registry, then the file version of the first SiPass.Common.dll
 * found under that folder. Nothing is cached, so each property read repeats both lookups. Registry
 * failures surface as one generic exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Common
{
    public static class VersionUtil
    {
        private static readonly string SiPassFile = "SiPass.Common.dll";
        public static string InstalledVersion
        {
            get
            {
                // Returns an empty string when the folder does not exist or the file is not found.
                return GetVersion(GetSiPassInstallFolder(), SiPassFile);

            }
        }
        public static string GetInstallationFolder
        {
            get { return GetSiPassInstallFolder(); }
        }

        private static string GetVersion(string pFolder, string pModule)
        {
            string lVersion = string.Empty;

            if (Directory.Exists(pFolder))
            {
                // The search includes subfolders, and if several copies exist, enumeration order
                // decides which one is read.
                var pFile = Directory.EnumerateFiles(pFolder, pModule, SearchOption.AllDirectories).FirstOrDefault();
                if (!string.IsNullOrEmpty(pFile))
                    lVersion = FileVersionInfo.GetVersionInfo(pFile).FileVersion;
            }
            return lVersion;
        }

        private static string GetSiPassInstallFolder()
        {
            var SIPASS_KEY_PATH = @"Landis & Staefa\ADVANTAGE\Version4\Client";
            var SIPASS_SERVER_KEY = "DefaultServer";
            var SIPASS_INSTALL_DIR = "AdvantageDirectory";

            string sLibraryPath = "";
            try
            {
                RegistryKey ptrRegistry;
                // On a 64-bit OS, keys of 32-bit applications live under WOW6432Node, so the
                // 32-bit view is read.
                if (Environment.Is64BitOperatingSystem)
                {
                    ptrRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node");
                }
                else
                {
                    ptrRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE");
                }
                // The using disposes each parent key once its child key is open. The same pattern
                // repeats for the server key.
                using (var softwareKey = ptrRegistry)
                    ptrRegistry = softwareKey.OpenSubKey(SIPASS_KEY_PATH);
                // If the client key is missing, OpenSubKey returns null and GetValue throws. The
                // catch then turns that into "SiPass Version Not found" and drops the original
                // exception.
                string serverName = ptrRegistry.GetValue(SIPASS_SERVER_KEY) as String;
                // With no DefaultServer value, the path stays "". GetVersion then finds no folder
                // and the version is "".
                if (!string.IsNullOrEmpty(serverName))
                {
                    using (var clientKey = ptrRegistry)
                        ptrRegistry = clientKey.OpenSubKey(string.Format(@"ConnectToServer\{0}", serverName));
                    sLibraryPath = ptrRegistry.GetValue(SIPASS_INSTALL_DIR) as String;
                }
                ptrRegistry.Dispose();
            }
            catch (Exception)
            {
                throw new Exception("SiPass Version Not found");
            }
            return sLibraryPath;
        }
    }
}
