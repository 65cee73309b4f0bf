/*
 * Stops and starts a fixed list of Windows services one at a time, in list order, through one
 * shared ServiceHelper. The list depends on whether the installed version string contains "2.8".
 * Starting runs a PowerShell status script for the message broker before the two services that
 * depend on it. CheckDependencyServicesAreRunning checks the infrastructure services first, then
 * the application services. It throws on the first one that is not running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;

using log4net;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Common
{
    public class ServiceStopStart
    {
        static readonly ILog _logger = LogManager.GetLogger(typeof(ServiceStopStart));
        /// <summary>
        /// Created once in the constructor and used by every stop, start and running check in this
        /// class.
        /// </summary>
        ServiceHelper _servicehelper;

        public ServiceStopStart()
        {
            _servicehelper = new ServiceHelper();
        }

        public void StopSiPassServices()
        {
            List<string> lstServiceForSiPassServices;

            // InstalledVersion repeats a registry lookup and a file search on each read. Contains
            // is a substring test, so "2.80.1" and "12.8" also take this branch.
            if (VersionUtil.InstalledVersion.Contains("2.8"))
            {
                // Stop order puts the API and interface services first and the server last. The
                // names differ from the other branch, for example the user-management service name
                // and the inclusion of DynamicUIService.
                lstServiceForSiPassServices = new List<string>(new[] { "SiPassintegratedActivityFeedInterface", "ActivityFeedService", "DynamicUIService", "SiPassintegratedHRAPI", "SiPassIntegratedManagementStationAPI",
                    "PacsManagementService", "Unified Area Monitoring", "SiPassintegrated_SiveillanceUserManagement",
                    "SiPassintegratedUUMInterface", "SiPassintegratedWebUIAPI", "AdvOPCServer", "SiPassServer"});
                StopServices(lstServiceForSiPassServices);
            }
            else
            {
                lstServiceForSiPassServices = new List<string>(new[] { "SiPassintegratedActivityFeedInterface", "ActivityFeedService", "SiPassintegratedHRAPI", "SiPassintegratedManagementStationAPI",
                    "PacsManagementService", "Unified Area Monitoring", "SiveillanceUserManagementService",
                    "SiPassintegratedUUMInterface", "SiPassintegratedWebUIAPI", "AdvOPCServer", "SiPassServer"});
                StopServices(lstServiceForSiPassServices);
            }
        }

        public void StartSiPassServices(string rabbitMQUserName)
        {
            List<string> lstServiceForSiPassServices;

            if (VersionUtil.InstalledVersion.Contains("2.8"))
            {
                // Infrastructure services come first so that later services find them running.
                // AdvOPCServer and DynamicUIService are left out here and started after the loop.
                lstServiceForSiPassServices = new List<string>(new[] { "RabbitMQ_SiPassintegrated", "RabbitMQ", "MongoDB_SiPassintegrated", "Tomcat_SiPassintegrated",
                        "SiPassServer", "SiPassintegratedWebUIAPI", "SiPassintegrated_SiveillanceUserManagement", "SiPassintegratedUUMInterface", "SiPassintegratedActivityFeedInterface", "ActivityFeedService",
                        "SiPassintegratedHRAPI", "SiPassIntegratedManagementStationAPI", "PacsManagementService", "Unified Area Monitoring" });
                StartServices(lstServiceForSiPassServices, rabbitMQUserName);
                //Start Dynamic Dependent services
                _servicehelper.StartServiceWithSc("AdvOPCServer", 10);
                _servicehelper.StartServiceWithSc("DynamicUIService", 5);
            }
            else
            {
                lstServiceForSiPassServices = new List<string>(new[] { "RabbitMQ_SiPassintegrated", "RabbitMQ", "MongoDB_SiPassintegrated", "Tomcat_SiPassintegrated","SiPassServer",
                    "SiPassintegratedWebUIAPI","SiveillanceUserManagementService", "SiPassintegratedUUMInterface", "SiPassintegratedActivityFeedInterface", "ActivityFeedService",
                    "SiPassintegratedHRAPI", "SiPassintegratedManagementStationAPI", "PacsManagementService", "Unified Area Monitoring" });
                StartServices(lstServiceForSiPassServices, rabbitMQUserName);
                //Start Dynamic Dependent services
                _servicehelper.StartServiceWithSc("AdvOPCServer", 10);
                _servicehelper.StartServiceWithSc("DynamicUIService", 5);
            }
        }

        private void StartServices(List<string> lstServiceForSiPassServices, string rabbitMQUserName)
        {
            for (int i = 0; i < lstServiceForSiPassServices.Count; i++)
            {
                var service = lstServiceForSiPassServices[i];
                // The check runs before each of these two names, so it runs twice per start call.
                // It runs immediately before that service's start call.
                if (service == "SiPassintegratedActivityFeedInterface" || service == "SiPassServer")
                {
                    //Check RabbitMQ app is Running or not before starting services that depend on it
                    CheckRabbitMQConnectivity(rabbitMQUserName);
                }

                // Start Service
                _servicehelper.StartServiceWithSc(service, 300);
            }
        }

        private void CheckRabbitMQConnectivity(string rabbitMQUserName)
        {
            // Only RunPowershellScriptAsAdministrator is called on this instance, and it does not
            // use these credentials.
            var impersonatorManager = new ImpersonatorManager("test", "test");
            
            // Double quotes are removed from the user name so it cannot close the quoted argument
            // early. For example, ab"c becomes "abc", and null becomes "". The script path is
            // relative, so it depends on the new process's working directory.
            string GetStatusForRabbitMQServicePowershell = "-executionpolicy remotesigned " +
                                                             " -File .\\Scripts\\GetStatusForRabbitMQService.ps1 " +
                                                             "\"" + (rabbitMQUserName ?? string.Empty).Replace("\"", string.Empty) + "\"";

            _logger.Info("Start check the rabbitmq app is started or not");
            // The returned output is not used here, so this call only logs around the script run.
            impersonatorManager.RunPowershellScriptAsAdministrator(GetStatusForRabbitMQServicePowershell);
            _logger.Info("End check the rabbitmq app is started or not");
        }

        private void StopServices(List<string> lstServiceForSiPassServices)
        {
            for (int i = 0; i < lstServiceForSiPassServices.Count; i++)
            {
                var service = lstServiceForSiPassServices[i];
                // Each service is passed the same 300, whatever its position in the list.
                _servicehelper.StopServiceWithSc(service, 300);
            }
        }

        /// <summary>
        /// Method to check if MongoDB_SiPassintegrated, RabbitMQ, RabbitMQ_SiPassintegrated, Tomcat_SiPassintegrated and the SiPass services are running
        /// </summary>
        public void CheckDependencyServicesAreRunning()
        {
            //Check MongoDB_SiPassintegrated is Running or not
            if (!_servicehelper.IsServiceRunning("MongoDB_SiPassintegrated"))
            {
                _logger.Error("MongoDB_SiPassintegrated service is not started or not available");
                throw new Exception("MongoDB_SiPassintegrated service is not started or not available");
            }
            //Check RabbitMQ is Running or not
            if (!_servicehelper.IsServiceRunning("RabbitMQ"))
            {
                _logger.Error("RabbitMQ service is not started or not available");
                throw new Exception("RabbitMQ service is not started or not available");
            }
            //Check RabbitMQ_SiPassintegrated is Running or not
            if (!_servicehelper.IsServiceRunning("RabbitMQ_SiPassintegrated"))
            {
                _logger.Error("RabbitMQ_SiPassintegrated service is not started or not available");
                throw new Exception("RabbitMQ_SiPassintegrated service is not started or not available");
            }
            //Check Tomcat_SiPassintegrated is Running or not
            if (!_servicehelper.IsServiceRunning("Tomcat_SiPassintegrated"))
            {
                _logger.Error("Tomcat_SiPassintegrated service is not started or not available");
                throw new Exception("Tomcat_SiPassintegrated service is not started or not available");
            }
            // This is reached only when all four infrastructure checks passed, because each failed
            // check throws before the next one runs.
            CheckSiPassintegratedServiceIsRunning();
        }

        /// <summary>
        /// Only these two of the started services are checked.
        /// </summary>
        private void CheckSiPassintegratedServiceIsRunning()
        {
            if (!_servicehelper.IsServiceRunning("SiPassServer"))
            {
                _logger.Error("SiPassServer service is not started or not available");
                throw new Exception("SiPassServer service is not started or not available");
            }

            if (!_servicehelper.IsServiceRunning("SiPassintegratedWebUIAPI"))
            {
                _logger.Error("SiPassintegratedWebUIAPI service is not started or not available");
                throw new Exception("SiPassintegratedWebUIAPI service is not started or not available");
            }
        }
    }
}
