/*
 * Tests for the Common helpers, run against the host directory and registry that Host points at.
 * They cover script extraction and deletion, the order of service stop and start, the service
 * helper's skipping rules, random passwords, the console warning divider, the installed-version
 * lookup, and registry reads and removals. Service tests read the per-service state files and the
 * services log through Host. Registry tests change machine values and put them back in finally
 * blocks. Test parallelization is disabled in Host, so these shared files and keys are never
 * touched by two tests at once.
 */
using System;
using System.IO;
using System.Linq;

using Microsoft.Win32;
using Siemens.SiPass.Utility.CredentialChangeTool.Common;
using Siemens.SiPass.Utility.CredentialChangeTool.Common.Model;
using Siemens.SiPass.Utility.CredentialChangeTool.MongoDb;
using Xunit;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Tests
{
    public class CommonTests
    {
        [Fact]
        public void ScriptsAreExtractedBesideTheExecutableAndDeleted()
        {
            var scriptHandle = new ScriptFileHandle();
            // Extraction must give exactly 14 non-empty .ps1 files. After the first delete removes
            // the folder, a second delete reports false.
            Assert.True(scriptHandle.ExtractScriptFiles());
            var scripts = Directory.GetFiles(scriptHandle.ScriptFileLocation, "*.ps1");
            Assert.Equal(14, scripts.Length);
            Assert.All(scripts, script => Assert.NotEqual(0, new FileInfo(script).Length));
            Assert.True(scriptHandle.DeleteExtractScriptFiles());
            Assert.False(Directory.Exists(scriptHandle.ScriptFileLocation));
            Assert.False(scriptHandle.DeleteExtractScriptFiles());
        }

        [Fact]
        public void ServicesAreStoppedAndStartedThroughSc()
        {
            Host.ExtractScripts();
            // Emptying the log first means the ClearServicesLog call further down returns only the
            // lines this test caused.
            Host.ClearServicesLog();
            var serviceStopStart = new ServiceStopStart();

            serviceStopStart.StopSiPassServices();
            // After the stop, SiPassServer's state file reads STOPPED while the MongoDB service is
            // still RUNNING. The dependency check is expected to throw in this state and to pass
            // once the services are started again.
            Assert.Equal("STOPPED", File.ReadAllText(Host.Service("SiPassServer")).Trim());
            Assert.Equal("RUNNING", File.ReadAllText(Host.Service("MongoDB_SiPassintegrated")).Trim());
            Assert.Throws<Exception>(() => serviceStopStart.CheckDependencyServicesAreRunning());

            serviceStopStart.StartSiPassServices("apiuser");
            Assert.Equal("RUNNING", File.ReadAllText(Host.Service("SiPassServer")).Trim());
            serviceStopStart.CheckDependencyServicesAreRunning();
            var services = Host.ClearServicesLog();
            // These two assertions pin the sequences: the last stop issued is for SiPassServer and
            // the very last start is DynamicUIService.
            Assert.Equal("stop SiPassServer", services.Where(s => s.StartsWith("stop")).Last());
            Assert.Equal("start DynamicUIService", services.Last());
        }

        [Fact]
        public void ServiceHelperSkipsServicesNotInstalledOrAlreadyInState()
        {
            Host.ClearServicesLog();
            var serviceHelper = new ServiceHelper();
            // A service that is not installed, and SiPassServer when it is already running, must
            // produce no sc call at all, so the log is expected to stay empty.
            serviceHelper.StartServiceWithSc("NotInstalledService", 5);
            serviceHelper.StopServiceWithSc("NotInstalledService", 5);
            serviceHelper.StartServiceWithSc("SiPassServer", 5);
            Assert.False(serviceHelper.IsServiceRunning("NotInstalledService"));
            Assert.True(serviceHelper.IsServiceRunning("SiPassServer"));
            Assert.Empty(Host.ClearServicesLog());
        }

        [Fact]
        public void RandomPasswordHasEveryCharacterClass()
        {
            const string special = "-_.!*~";
            var validation = new CredentialValidation();
            // The password is random, so the checks are repeated 20 times to catch a generator
            // that only sometimes misses a character class.
            for (int i = 0; i < 20; i++)
            {
                var password = validation.GenerateRandomPassword();
                Assert.Equal(16, password.Length);
                Assert.Contains(password, char.IsUpper);
                Assert.Contains(password, char.IsLower);
                Assert.Contains(password, char.IsDigit);
                Assert.Contains(password, c => special.IndexOf(c) >= 0);
                // Every character must be an ASCII letter or digit or one of the six specials.
                // This rules out, for example, accented letters that char.IsLetter would accept.
                Assert.All(password, c => Assert.True(c < 128 && (char.IsLetterOrDigit(c) || special.IndexOf(c) >= 0)));
            }
        }

        [Fact]
        public void WarningDividerIsAsWideAsTheLongestLine()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The longest argument has 12 characters, so exactly two divider lines of 12
                // dashes are expected, not lines as wide as the 5-character first argument.
                Terminal.WriteWarning("12345", "123456789012", "abcdefghijkl");
            }
            finally
            {
                Console.SetOut(console);
            }
            var lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(2, lines.Count(line => line == new string('-', 12)));
        }

        [Fact]
        public void InstalledVersionComesFromTheRegistryAndTheLibrary()
        {
            const string client = @"SOFTWARE\WOW6432Node\Landis & Staefa\ADVANTAGE\Version4\Client";
            // With DefaultServer set to SERVER the version reads 2.80.0.0. An empty DefaultServer
            // gives an empty version, and UNKNOWN throws with the message checked below. The
            // finally block restores SERVER for later tests.
            Assert.Equal("2.80.0.0", VersionUtil.InstalledVersion);
            Assert.Equal(Path.Combine(Host.Root, "install"), VersionUtil.GetInstallationFolder);
            using (var clientKey = Registry.LocalMachine.OpenSubKey(client, true))
            {
                try
                {
                    clientKey.SetValue("DefaultServer", "");
                    Assert.Equal("", VersionUtil.InstalledVersion);
                    clientKey.SetValue("DefaultServer", "UNKNOWN");
                    Assert.Equal("SiPass Version Not found", Assert.Throws<Exception>(() => VersionUtil.InstalledVersion).Message);
                }
                finally
                {
                    clientKey.SetValue("DefaultServer", "SERVER");
                }
            }
        }

        [Fact]
        public void RegistryHelperReadsAndRemovesKeys()
        {
            var registryHelper = new RegistryHelper();
            // The key is created through the 64-bit view directly, so a successful read proves the
            // helper looks in the 64-bit software hive. The path Siemens\SiID\DynamicUI must name
            // the same key as SiIdRegistrySubKey plus DynamicUI.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                baseKey.CreateSubKey(RegistryHelper.SiIdRegistrySubKey + @"\DynamicUI").SetValue("Port", "8080");
            Assert.True(registryHelper.CheckSoftwareRegistryKeyExists(@"Siemens\SiID\DynamicUI"));
            Assert.Equal("8080", registryHelper.GetValueFrom64BitSoftwareRegistry(@"Siemens\SiID\DynamicUI", "Port"));
            Assert.Null(registryHelper.GetValueFrom64BitSoftwareRegistry(@"Siemens\SiID\Missing", "Port"));
            Assert.Contains("--config", (string)registryHelper.GetValueFrom64BitLocalMachineRegistry(@"CurrentControlSet\Services\MongoDB_SiPassintegrated", "ImagePath"));
            Assert.Equal(0, registryHelper.GetInstalledIisVersion());

            // Removing DynamicUI must leave its parent SiID in place. RemoveSiIdRegistryEntries
            // then removes the parent as well.
            registryHelper.RemoveDynamicUiRegistryEntry();
            Assert.False(registryHelper.CheckSoftwareRegistryKeyExists(@"Siemens\SiID\DynamicUI"));
            Assert.True(registryHelper.CheckSoftwareRegistryKeyExists(@"Siemens\SiID"));
            registryHelper.RemoveSiIdRegistryEntries();
            Assert.False(registryHelper.CheckSoftwareRegistryKeyExists(@"Siemens\SiID"));
        }
    }
}
