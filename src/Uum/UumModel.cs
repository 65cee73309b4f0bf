/*
 * Rotates the UAA operator password kept in the UUM settings and restarts the services that use
 * it. ChangePassword generates a random password, encrypts it with the machine DPAPI key through
 * UumCrypt, and writes it to the document of the operator found first. FetchUUMDetails returns
 * those details with the password decrypted for display. CheckApacheService and
 * RestartUUMRelatedServices work on Windows services through sc.exe.
 */
using System;

using log4net;

using Siemens.SiPass.Utility.CredentialChangeTool.Common;
using Siemens.SiPass.Utility.CredentialChangeTool.Common.Model;
using Siemens.SiPass.Utility.CredentialChangeTool.Interfaces;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Uum
{
    public class UumModel : IUumModel
    {
        private const string TomcatServiceName = "Tomcat_SiPassintegrated";
        private const string UumInterfaceServiceName = "SiPassintegratedUUMInterface";
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UumModel));
        private readonly IUumDbService _uumDbService;
        private readonly IUumCrypt _uumCrypt;
        private readonly IValidation _validation;
        private readonly ServiceHelper _servicehelper;

        public UumModel(string connectionString)
        {
            _uumDbService = new UumDbService(connectionString);
            _uumCrypt = new UumCrypt();
            _validation = new CredentialValidation();
            _servicehelper = new ServiceHelper();
        }

        public bool ChangePassword()
        {
            // A missing settings document gives null here, so reading Username throws a
            // NullReferenceException before anything is written.
            var uumUserDetails = _uumDbService.FetchUaaOperatorDetails();
            var encryptedPassword = _uumCrypt.UaaOperatorDetailEncryption(_validation.GenerateRandomPassword());
            return _uumDbService.UpdateUaaOperatorPasswordInDb(uumUserDetails.Username, encryptedPassword);
        }

        public void RestartUUMRelatedServices()
        {
            // Any installed version text containing "2.8" selects
            // SiPassintegrated_SiveillanceUserManagement; any other uses
            // SiveillanceUserManagementService.
            var userManagementServiceName = VersionUtil.InstalledVersion.Contains("2.8") ? "SiPassintegrated_SiveillanceUserManagement" : "SiveillanceUserManagementService";
            // Both services stop before either starts, each with up to 300 seconds. A service that
            // is not installed is skipped, and a timeout throws and leaves the rest of the
            // sequence undone.
            _servicehelper.StopServiceWithSc(userManagementServiceName, 300);
            _servicehelper.StopServiceWithSc(UumInterfaceServiceName, 300);
            _servicehelper.StartServiceWithSc(userManagementServiceName, 300);
            _servicehelper.StartServiceWithSc(UumInterfaceServiceName, 300);
        }

        public void CheckApacheService()
        {
            if (!_servicehelper.IsServiceRunning(TomcatServiceName))
            {
                _logger.Error("Tomcat_SiPassintegrated service is not started or not available");
                throw new Exception("Tomcat_SiPassintegrated service is not started or not available");
            }
        }

        public UUMUserDetails FetchUUMDetails()
        {
            var uumUserDetails = _uumDbService.FetchUaaOperatorDetails();
            // A null result is passed through unchanged rather than decrypted.
            if (uumUserDetails != null)
                uumUserDetails.Password = _uumCrypt.UaaOperatorDetailDecryption(uumUserDetails.Password);
            return uumUserDetails;
        }
    }
}
