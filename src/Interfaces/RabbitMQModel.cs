/*
 * Changes the RabbitMQ credentials used by the installed services, limits the broker to local
 * connections, and stops and restarts the dependent Windows services. Reading the current
 * connection string and writing the new one are done by PowerShell scripts from the extracted
 * script folder, run under an impersonated account through ImpersonatorManager.
 * FetchRabbitMQUserInfo is expected to run first. It sets _isencrypt, which selects both the
 * script variant and the restart list, and through GetUserDetails it stores _authority and
 * _rabbitMQUserName for later calls. ChangePassword generates a random password, runs the
 * broker-side script, and then writes a new amqp URL into the service user's environment variable.
 */
using Siemens.SiPass.Client.Monitoring.Presenter;
using Siemens.SiPass.Utility.CredentialChangeTool.Common;
using Siemens.SiPass.Utility.CredentialChangeTool.Common.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.ServiceProcess;
using Microsoft.Win32;
using log4net;


namespace Siemens.SiPass.Utility.CredentialChangeTool.Interfaces
{
    public class RabbitMQModel : IRabbitMQModel, IDisposable
    {
        #region Variables

        /// <summary>
        /// The name of the user environment variable that holds the broker URL. It is read by the
        /// fetch scripts and rewritten by ChangePassword.
        /// </summary>
        private const string RabbitMQConnectionString = "SISUITE_ACTIVITY_FEED_BROKER_URL";
        private static readonly ILog _logger = LogManager.GetLogger(typeof(RabbitMQModel));
        private IValidation _validation;
        /// <summary>
        /// The host and port part of the fetched URL. If no URL has been parsed yet, this is null
        /// and the rebuilt connection string ends right after "@".
        /// </summary>
        private string _authority;
        /// <summary>
        /// Set by FetchRabbitMQUserInfo and false until then. It picks the set or get script
        /// variant and the restart list in StopAndStartService.
        /// </summary>
        private bool _isencrypt;
        private IScriptFilesHandle _scriptHandle;
        private Helper helper;
        private ServiceHelper _servicehelper;
        /// <summary>
        /// Filled by ChangePassword and by a successful fetch. It is passed as an argument to the
        /// user-info and status scripts.
        /// </summary>
        private string _rabbitMQUserName;


        #endregion

        public RabbitMQModel(IScriptFilesHandle scriptHandle)
        {
            this._scriptHandle = scriptHandle; 
            _validation = new CredentialValidation();
            _servicehelper = new ServiceHelper();
            // Helper gets the same script handle, so the commands it builds point at the same
            // script folder.
            helper = new Helper(scriptHandle);
        }

        public string output { get; set; }

        public bool ChangePassword(UserDetails rabbitMQUserDetails, UserDetails serviceLogOnUserDetails)
        {
            try
            {
                _rabbitMQUserName = rabbitMQUserDetails.Username;
                var updatedRabbitMQUserPassword = _validation.GenerateRandomPassword();
           
                // The broker-side script must report success before anything is stored. A false
                // status leaves the environment variable unchanged.
                var status = RemoveRabbitMqGuestUserAndChangePasswordForSiPassAPIUser(rabbitMQUserDetails.Username, updatedRabbitMQUserPassword,serviceLogOnUserDetails.Username,serviceLogOnUserDetails.Password);
                // Runs whatever the status was, and its output is ignored.
                RemoveRabbitMqGuestUserFromDefaultInstance(serviceLogOnUserDetails.Username, serviceLogOnUserDetails.Password);
                if(status == true)
                {
                    ImpersonatorManager serviceImpersonatorManager = new ImpersonatorManager(serviceLogOnUserDetails.Username, serviceLogOnUserDetails.Password);
                    string connectionString = "amqp://" + rabbitMQUserDetails.Username + ":" + updatedRabbitMQUserPassword + @"@" + _authority;
                    var powerShellscript = PreparePowerShellScript(RabbitMQConnectionString, connectionString, serviceLogOnUserDetails);
                    _logger.Info("Start update the rabbitmq connection string into the user environment variable");
                    serviceImpersonatorManager.RunPowershellScriptAsServiceUser(powerShellscript);
                    _logger.Info("End update the rabbitmq connection string into the user environment variable");
                }

                return status;
            }
            catch(Exception ex)
            {
                _logger.ErrorFormat("Failed to change the password for rabbitMq user - Error message:{0} ", ex.Message);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns true or throws. If the registry lookup failed, the path is "", so
        /// File.ReadAllText throws and the log shows an empty path.
        /// </summary>
        public bool DisableRemoteAccess()
        {
            var rabbitmqConfigfile = string.Empty;
            try
            {
                _logger.InfoFormat("Start disable the rabbitMQ remote access");
                rabbitmqConfigfile = GetRabbitMQConfigPath();
                WriteIntoConfigFile(rabbitmqConfigfile);
                _logger.InfoFormat("End disable the rabbitMQ remote access");
                return true;
            }
            catch(Exception ex)
            {
                _logger.ErrorFormat("Failed to disable the remote access of rabbitMq - Config file path:{0} - Error message {1}", rabbitmqConfigfile, ex.Message);
                throw new Exception(ex.Message);
            }
        }

        public UserDetails FetchRabbitMQUserInfo(UserDetails logOnUserInfo)
        {
            // An installed version string containing this value selects the script that reads the
            // variable unencrypted. Every other version uses the encrypted reader.
            if (VersionUtil.InstalledVersion.Contains("2.76"))
            {
                _logger.InfoFormat("Start fetch the rabbitmq user details from the environment variable, SiPass Installed Version:{0} ", VersionUtil.InstalledVersion);
                _isencrypt = false;
                // The path is relative, so it only resolves when the process's current directory
                // is the folder that holds the extracted scripts.
                var rabbitMQConnScript = ".\\" + _scriptHandle.ScriptFolderName + "\\\\GetUnencryptedEnvironmentVariable.ps1 'SISUITE_ACTIVITY_FEED_BROKER_URL'";
                return GetSiPassRabbitMQUserDetails(logOnUserInfo, rabbitMQConnScript);
            }
            _logger.InfoFormat("Start fetch the rabbitmq user details from the environment variable, SiPass Installed Version:{0} ", VersionUtil.InstalledVersion);
            _isencrypt = true;
            var scriptFileLocation = ".\\" + _scriptHandle.ScriptFolderName + "\\\\GetEnvironmentVariable.ps1 'SISUITE_ACTIVITY_FEED_BROKER_URL'";
            return GetSiPassRabbitMQUserDetails(logOnUserInfo, scriptFileLocation);
        }

        /// <summary>
        /// This function going to stop and start the sipassintegrated service.
        /// </summary>
        public void StopAndStartService()
        {
            // Both lists hold the same 13 services. The stop order differs from the start order,
            // which brings up the two broker services first, then the server and the web API.
            if(_isencrypt == true)
            {
                List<string> lstServiceNameForSiPassServices = new List<string>()
                {
                    "RabbitMQ_SiPassintegrated",
                    "RabbitMQ",
                    "SiPassintegratedActivityFeedInterface",
                    "ActivityFeedService",
                    "DynamicUIService",
                    "SiPassintegratedHRAPI",
                    "SiPassIntegratedManagementStationAPI",
                    "PacsManagementService",
                    "Unified Area Monitoring",
                    "SiPassintegrated_SiveillanceUserManagement",
                    "SiPassintegratedUUMInterface",
                    "SiPassintegratedWebUIAPI",
                    "SiPassServer"
                };
                StopServices(lstServiceNameForSiPassServices);
                List<string> lstServiceNamesForStart = new List<string>()
                {
                    "RabbitMQ_SiPassintegrated",
                    "RabbitMQ",
                    "SiPassServer",
                    "SiPassintegratedWebUIAPI",
                    "SiPassintegrated_SiveillanceUserManagement",
                    "SiPassintegratedUUMInterface",
                    "SiPassintegratedActivityFeedInterface",
                    "ActivityFeedService",
                    "DynamicUIService",
                    "SiPassintegratedHRAPI",
                    "SiPassIntegratedManagementStationAPI",
                    "PacsManagementService",
                    "Unified Area Monitoring"
                };
                StartServices(lstServiceNamesForStart);
            }
            else
            {
                // In the unencrypted case only four services are cycled, and they start in the
                // same order they were stopped.
                List<string> lstServiceNameForSiPassServices = new List<string>()
                {
                    "RabbitMQ_SiPassintegrated",
                    "RabbitMQ",
                    "SiPassintegratedActivityFeedInterface",
                    "ActivityFeedService",
                };
                StopServices(lstServiceNameForSiPassServices);
                StartServices(lstServiceNameForSiPassServices);
            }

        }

 
        /// <summary>
        /// Get the rabbitmq readwrite access.
        /// </summary>
        /// <returns></returns>
        public bool GetRabbitMQconfigFileAccess()
        {
            // Returns false when the registry lookup gave "" or the file does not exist.
            var rabbitmqConfigfile = GetRabbitMQConfigPath();
            if (!string.IsNullOrEmpty(rabbitmqConfigfile) && File.Exists(rabbitmqConfigfile))
            {
                _logger.Info("RabbitMQ config file is existed");
                return CheckReadAndWriteAccess(rabbitmqConfigfile);
            }
            _logger.Info("RabbitMQ config file is not existed");
            return false;
        }

        /// <summary>
        /// Check whether rabbitmq config file having read and write access or not.
        /// </summary>
        /// <param name="rabbitmqConfigfile"></param>
        /// <returns></returns>
        private bool CheckReadAndWriteAccess(string rabbitmqConfigfile)
        {
            // This constructor asks for read and write access, so a file that cannot be opened
            // that way throws here instead of reaching the false branch. Callers do not catch that
            // exception.
            using (FileStream fileStream = new FileStream(rabbitmqConfigfile, FileMode.Open))
            {
                if (fileStream.CanRead && fileStream.CanWrite)
                {
                    return true;
                }
            }
            _logger.Info("RabbitMQ config file is not have read and write access");
            return false;
        }

        private void WriteIntoConfigFile(string filepath)
        {
            var strcontent = File.ReadAllText(filepath);
            string templatetoReplace = @"12345}]}";
            string Replacevalue = @"12345}, {ip, ""127.0.0.1""}]}";
            strcontent = strcontent.Replace(templatetoReplace, Replacevalue);
            File.WriteAllText(filepath, strcontent);
        }

        /// <summary>
        /// Get rabbitmq config absolute file path from registry.
        /// </summary>
        /// <returns></returns>
        private string GetRabbitMQConfigPath()
        {
            try
            {
                _logger.Info("Start get the rabbitmq config file path");
                // Reads the 64-bit view of HKLM. A missing key makes OpenSubKey return null, and
                // the resulting exception falls into the catch, which returns "". A missing
                // WorkDir value concatenates as empty, which gives just "\rabbitmq.config".
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey serviceKey = baseKey.OpenSubKey("SOFTWARE\\Ericsson\\Erlang\\ErlSrv\\1.1\\RabbitMQ_SiPassintegrated"))
                    {
                        return (serviceKey.GetValue("WorkDir") as string) + "\\rabbitmq.config";
                    }
                }
            }

            catch (Exception ex)
            {
                _logger.ErrorFormat("Getting rabbitmq config file path Failed -Error : {0}", ex.Message);
            }

            // An empty string is the failure signal that callers check for.
            return "";
        }

        private string PreparePowerShellScript(string RabbitMQConnectionString, string connectionString, UserDetails ServiceLogonUserDetail)
        {
            if (_isencrypt == true)
            {
                // Only the script name differs between the branches. Helper builds the full
                // command from the variable name, the value and the service logon details.
                return helper.GetExecutionCommand("SetEncryptedEnvironmentVariable.ps1 ", RabbitMQConnectionString, connectionString, ServiceLogonUserDetail);
            }
            else
            {
                return helper.GetExecutionCommand("SetUnEncryptedEnvironmentVariable.ps1 ", RabbitMQConnectionString, connectionString, ServiceLogonUserDetail);
            }
        }

        /// <summary>
        /// GetUserDetails either returns an object or throws, so null comes back only when the
        /// script output is empty. Output that is not a valid URI throws UriFormatException out of
        /// this method.
        /// </summary>
        private UserDetails GetSiPassRabbitMQUserDetails(UserDetails logOnUserInfo, string rabbitMQConnScript)
        {
            ImpersonatorManager impersonatormanager = new ImpersonatorManager(logOnUserInfo.Username, logOnUserInfo.Password);
            _logger.Info("Start get the rabbitmq userinformation from the user environment variable");
            string result = impersonatormanager.RunPowershellScriptAsServiceUser(rabbitMQConnScript);
            _logger.Info("End get the rabbitmq userinformation from the user environment variable");
            if (!string.IsNullOrEmpty(result))
            {
                UserDetails userdetails = this.GetUserDetails(result);
                if (userdetails != null)
                {
                    _rabbitMQUserName = userdetails.Username;
                    return userdetails;
                }
            }
            _logger.Info("Rabbitmq userinfo getting failed");
            return null;
        }

        private bool RemoveRabbitMqGuestUserAndChangePasswordForSiPassAPIUser(string rabbitMqUsername, string rabbitMqPassword, string serviceUserName, string serviceUserPassword)
        {
            ImpersonatorManager impersonatorManager = new ImpersonatorManager(serviceUserName, serviceUserPassword);
            // The username and password are appended as space-separated arguments after the script
            // path, which is relative to the current directory.
            var command = "-executionpolicy remotesigned  -File .\\" + _scriptHandle.ScriptFolderName + @"\RemoveRabbitMqGuestUserAndChangePasswordForSiPassAPIUser.ps1" + " " + rabbitMqUsername + " " + rabbitMqPassword;
            _logger.Info("Start change the password of apiuser for the rabbitmq_sipassintegrated instance");
            var result = impersonatorManager.RunPowershellScriptAsAdministrator(command);
            _logger.Info("End change the password of apiuser for the rabbitmq_sipassintegrated instance");
            // Success means the script output contains the text "Success". Any other output is
            // logged and gives false.
            if (result.Contains("Success"))
                return true;
            _logger.InfoFormat("RabbitMQ Guest user remove and password update status : {0} ", result);
            return false;
        
        }

        private void RemoveRabbitMqGuestUserFromDefaultInstance(string serviceUserName, string serviceUserPassword)
        {
            ImpersonatorManager impersonatorManager = new ImpersonatorManager(serviceUserName, serviceUserPassword);
            // This script gets no arguments, and its output is not checked.
            var command = "-executionpolicy remotesigned  -File .\\" + _scriptHandle.ScriptFolderName + @"\DeleteRabbitMqGuestUserForDefaultInstance.ps1" + " ";
            _logger.InfoFormat("Start delete the Guest user from default rabbitmq instance");
            impersonatorManager.RunPowershellScriptAsAdministrator(command);
            _logger.InfoFormat("End delete the Guest user from default rabbitmq instance");
        }

        /// <summary>
        /// Convert string value to Uri object 
        /// </summary>
        /// <param name="sConnectionString"></param>
        /// <returns></returns>
        private UserDetails GetUserDetails(string sConnectionString)
        {
            Uri uriConnectionString = new Uri(sConnectionString);
            var username = uriConnectionString.UserInfo.Split(':');
            _authority = uriConnectionString.Authority.Replace(Environment.NewLine, string.Empty);
            return new UserDetails() { Username = username[0], Password = username[1]};
        }

        /// <summary>
        /// Method used to Stop the Services
        /// </summary>
        /// <param name="lstServiceForSiPassServices">lstServiceName</param>
        private void StopServices(List<string> lstServiceForSiPassServices)
        {
            // Services are stopped one after another in list order, and a log entry is written
            // after each one.
            for (int count = 0; count < lstServiceForSiPassServices.Count; count++)
            {
                var serviceName = lstServiceForSiPassServices[count];
                _servicehelper.StopServiceWithSc(serviceName, 200);
                _logger.InfoFormat("{0} - Service Stoped ", serviceName);
            }
        }

        /// <summary>
        /// This function going to check whether the removed user is existed or not.
        /// </summary>
        /// <returns></returns>
        public bool CheckRabbitMQConnectivity()
        {

            try
            {
                ImpersonatorManager impersonatormanager = new ImpersonatorManager("test", "test");
                var command = "-executionpolicy remotesigned  -File .\\" + _scriptHandle.ScriptFolderName + @"\GetRabbitMQUserInfo.ps1" + " " + _rabbitMQUserName;
                _logger.Info("Start check the user is available in the rabbitmq or not");
                var result = impersonatormanager.RunPowershellScriptAsAdministrator(command);
                _logger.InfoFormat("End check the user is available in the rabbitmq or not - Is UserFound:{0}", result);
                if (result.Contains("Not"))
                    return false;
            }
            catch(Exception ex)
            {
                throw new Exception(ex.Message);
            }
            return true;
        }

        private void CheckRabbitMQAppStatus()
        {
            try
            {
                ImpersonatorManager impersonatormanager = new ImpersonatorManager("test", "test");
                // The output is not inspected. Only an exception from the run stops the caller.
                var command = "-executionpolicy remotesigned  -File .\\" + _scriptHandle.ScriptFolderName + @"\GetStatusForRabbitMQService.ps1" + " " + _rabbitMQUserName;
                _logger.Info("Start check the rabbitmq app is started or not");
                impersonatormanager.RunPowershellScriptAsAdministrator(command);
                _logger.Info("End check the rabbitmq app is started or not");
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        private void StartServices(List<string> lstServiceForSiPassServices)
        {
            for (int count = 0; count < lstServiceForSiPassServices.Count; count++)
            {
                var serviceName = lstServiceForSiPassServices[count];
                // The status script runs before each of these two services, so it runs twice for
                // the full start list and once for the four-service list.
                if (serviceName == "SiPassintegratedActivityFeedInterface" || serviceName == "SiPassServer")
                    CheckRabbitMQAppStatus();
                // Services are started in list order. An exception from the status check aborts
                // the loop before this start.
                _servicehelper.StartServiceWithSc(serviceName, 200);
                _logger.InfoFormat("{0} - Service Started ", serviceName);
            }
        }
        /// <summary>
        /// This function going to dispose this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); //if the object is disposed, finalization is not needed.
        }

        private bool _disposed;
        /// <summary>
        /// Disposing only drops the validation reference. The script handle, the helpers and the
        /// extracted folder are left as they are.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_validation != null)
                {
                    _validation = null;
                }
            }

            _disposed = true;
        }
    }
}
