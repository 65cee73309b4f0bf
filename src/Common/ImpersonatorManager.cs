/*
 * Starts powershell.exe with a caller-supplied argument string and returns whatever
 * ProcessHelper.RunProcessWithLog gives back. It can run the script either under the account set
 * at construction or under the current account. The stored credentials never change after
 * construction.
 */
using System;
using System.Diagnostics;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Common
{
    internal class ImpersonatorManager
    {

        private readonly string _username;
        private readonly string _password;
        public ImpersonatorManager(string username, string password)
        {
            _username = username;
            _password = password;
        }

        public string RunPowershellScriptAsServiceUser(string powershellScript)
        {
            // The account is split at a backslash: "CORP\svc" gives domain "CORP" and user "svc".
            // A plain "svc" keeps the "." domain, the local machine in Windows logon terms.
            var username = _username.Trim();
            var domain = ".";

            // Get username
            var list = username.Split('\\');
            if (list.Length > 1)
            {
                domain = list[0];
                username = list[1];
            }

            var processHelper = new ProcessHelper();
            ProcessStartInfo startInfo = processHelper.CreateProcessStartInfo("powershell.exe", powershellScript);

            // Set the values on the process start info
            startInfo.UserName = username;
            startInfo.PasswordInClearText = _password;
            startInfo.Domain = domain;
            startInfo.Verb = "runas";
            startInfo.CreateNoWindow = true;
            // Process.Start honours UserName and the password only when UseShellExecute is false.
            startInfo.UseShellExecute = false;

            // Start the powershell script
            return processHelper.RunProcessWithLog(startInfo);
        }

        /// <summary>
        /// No UserName is set, so the process runs under the account of the calling process.
        /// </summary>
        public string RunPowershellScriptAsAdministrator(string powershellScript)
        {
            var processHelper = new ProcessHelper();
            ProcessStartInfo startInfo = processHelper.CreateProcessStartInfo("powershell.exe", powershellScript);

            // Set the values on the process start info
            startInfo.Verb = "runas";
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;

            // Start the powershell script
            return processHelper.RunProcessWithLog(startInfo);
        }
    }
}
