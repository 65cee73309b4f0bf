using System.IO;
using System.Linq;

using Siemens.SiPass.Utility.CredentialChangeTool.Uum;
using Xunit;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Tests
{
    public class UumTests
    {
        [Fact]
        public void LoadShowsTheOperatorAndItsLastConnectStatus()
        {
            var operatorInfo = Host.LoadMainView().UUMUserInfo;
            Assert.Equal("uaaoperator", operatorInfo.Username);
            Assert.Equal(1, operatorInfo.LastConnectStatus);
            Assert.Equal("Connected", operatorInfo.LastConnectError);
        }

        [Fact]
        public void StoppedTomcatServiceShowsItsMessageAndChangesNothing()
        {
            var view = Host.LoadMainView();
            var storedPassword = new UumDbService(view.MongoDBUserInfo.ConnectionString).FetchUaaOperatorDetails().Password;
            Host.ClearServicesLog();
            File.WriteAllText(Host.Service("Tomcat_SiPassintegrated"), "STOPPED");
            try
            {
                view.ClickChangeUUM();
                Assert.Equal(new[] { "Tomcat_SiPassintegrated service is not started or not available" }, view.Messages);
                Assert.Equal(storedPassword, new UumDbService(view.MongoDBUserInfo.ConnectionString).FetchUaaOperatorDetails().Password);
                Assert.Empty(Host.ClearServicesLog());
            }
            finally
            {
                File.WriteAllText(Host.Service("Tomcat_SiPassintegrated"), "RUNNING");
            }
        }

        [Fact]
        public void ChangeStoresANewEncryptedPasswordAndRestartsTheUumServices()
        {
            var view = Host.LoadMainView();
            var oldPassword = view.UUMUserInfo.Password;
            Host.ClearServicesLog();

            view.ClickChangeUUM();

            Assert.Empty(view.Messages);
            Assert.Single(view.InfoMessages);
            var stored = new UumDbService(view.MongoDBUserInfo.ConnectionString).FetchUaaOperatorDetails().Password;
            Assert.NotEqual(oldPassword, new UumCrypt().UaaOperatorDetailDecryption(stored));
            Assert.Equal(new UumCrypt().UaaOperatorDetailDecryption(stored), view.UUMUserInfo.Password);
            Assert.Equal(new[] { "stop SiPassintegrated_SiveillanceUserManagement", "stop SiPassintegratedUUMInterface",
                "start SiPassintegrated_SiveillanceUserManagement", "start SiPassintegratedUUMInterface" }, Host.ClearServicesLog());
        }

        [Fact]
        public void CryptRoundTripsAndUnknownOperatorIsNotUpdated()
        {
            var crypt = new UumCrypt();
            var encrypted = crypt.UaaOperatorDetailEncryption("Operator-Secret");
            Assert.NotEqual("Operator-Secret", encrypted);
            Assert.Equal("Operator-Secret", crypt.UaaOperatorDetailDecryption(encrypted));
            Assert.False(new UumDbService(Host.LoadMainView().MongoDBUserInfo.ConnectionString).UpdateUaaOperatorPasswordInDb("nobody", encrypted));
        }
    }
}
