using System.IO;

using Siemens.SiPass.Client.Monitoring.Presenter;
using Xunit;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Tests
{
    public class LoginTests
    {
        private static FakeLoginView Login(string userName, string password)
        {
            var view = new FakeLoginView { UserName = userName, Password = password };
            new LoginPresenter(view);
            view.ClickLogin();
            return view;
        }

        [Fact]
        public void EmptyUserNameOrPasswordSetsTheErrorMessage()
        {
            foreach (var view in new[] { Login("", "secret"), Login(@".\svcuser", "") })
            {
                Assert.False(string.IsNullOrEmpty(view.ErrorMessage));
                Assert.False(view.MainFormOpened);
            }
        }

        [Fact]
        public void StoppedTomcatServiceShowsItsMessage()
        {
            File.WriteAllText(Host.Service("Tomcat_SiPassintegrated"), "STOPPED");
            try
            {
                var view = Login(@".\svcuser", "secret");
                Assert.Equal(new[] { "Tomcat_SiPassintegrated service is not started or not available" }, view.Messages);
                Assert.False(view.MainFormOpened);
            }
            finally
            {
                File.WriteAllText(Host.Service("Tomcat_SiPassintegrated"), "RUNNING");
            }
        }

        [Fact]
        public void RunningServicesOpenTheMainForm()
        {
            var view = Login(@".\svcuser", "secret");
            Assert.Empty(view.Messages);
            Assert.True(view.MainFormOpened);
        }
    }
}
