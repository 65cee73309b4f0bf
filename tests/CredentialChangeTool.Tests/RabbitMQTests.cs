using System.IO;

using Microsoft.Win32;
using Xunit;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Tests
{
    public class RabbitMQTests
    {
        private const string BrokerUrl = "SISUITE_ACTIVITY_FEED_BROKER_URL";

        [Fact]
        public void LoadShowsTheUserOfTheBrokerUrl()
        {
            Assert.Equal("apiuser", Host.LoadMainView().RabbitMQUserInfo.Username);
        }

        [Fact]
        public void LoadReadsTheUnencryptedVariableAtVersion276()
        {
            const string server = @"SOFTWARE\WOW6432Node\Landis & Staefa\ADVANTAGE\Version4\Client\ConnectToServer\SERVER";
            var encryptedUrl = File.ReadAllText(Host.Variable(BrokerUrl));
            File.WriteAllText(Host.Variable(BrokerUrl), "amqp://olduser:oldpassword@localhost:5672");
            using (var serverKey = Registry.LocalMachine.OpenSubKey(server, true))
            {
                serverKey.SetValue("AdvantageDirectory", Path.Combine(Host.Root, "install-2.76"));
                try
                {
                    Assert.Equal("olduser", Host.LoadMainView().RabbitMQUserInfo.Username);
                }
                finally
                {
                    serverKey.SetValue("AdvantageDirectory", Path.Combine(Host.Root, "install"));
                    File.WriteAllText(Host.Variable(BrokerUrl), encryptedUrl);
                }
            }
        }

        [Fact]
        public void MissingConfigFileShowsAnErrorAndChangesNothing()
        {
            var view = Host.LoadMainView();
            var url = File.ReadAllText(Host.Variable(BrokerUrl));
            Host.ClearServicesLog();
            File.Move(Host.RabbitMQConfig, Host.RabbitMQConfig + ".moved");
            try
            {
                view.ClickChangeRabbitMQ();
                Assert.False(string.IsNullOrEmpty(view.ErrorMessage));
                Assert.Empty(view.InfoMessages);
                Assert.Equal(url, File.ReadAllText(Host.Variable(BrokerUrl)));
                Assert.Empty(Host.ClearServicesLog());
            }
            finally
            {
                File.Move(Host.RabbitMQConfig + ".moved", Host.RabbitMQConfig);
            }
        }

        [Fact]
        public void ChangeSetsANewBrokerPasswordStoresItAndRestartsTheServices()
        {
            var view = Host.LoadMainView();
            var oldPassword = view.RabbitMQUserInfo.Password;
            Host.RabbitMQCtl("add_user", "guest", "guest");
            Host.ClearServicesLog();

            view.ClickChangeRabbitMQ();

            Assert.Empty(view.Messages);
            Assert.Single(view.InfoMessages);
            var newPassword = view.RabbitMQUserInfo.Password;
            Assert.NotEqual(oldPassword, newPassword);
            Assert.Equal("amqp://apiuser:" + newPassword + "@localhost:5672", Host.ReadEncryptedVariable(BrokerUrl));
            Assert.Equal(0, Host.RabbitMQCtl("authenticate_user", "apiuser", newPassword));
            Assert.NotEqual(0, Host.RabbitMQCtl("authenticate_user", "apiuser", oldPassword));
            Assert.NotEqual(0, Host.RabbitMQCtl("authenticate_user", "guest", "guest"));
            Assert.Contains("{port, 12345}, {ip, \"127.0.0.1\"}]}", File.ReadAllText(Host.RabbitMQConfig));
            var services = Host.ClearServicesLog();
            Assert.Contains("stop RabbitMQ_SiPassintegrated", services);
            Assert.Contains("start RabbitMQ_SiPassintegrated", services);
            Assert.Contains("start SiPassServer", services);
        }
    }
}
