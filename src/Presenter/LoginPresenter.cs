/*
 * Handles the login button. It requires a non-empty user name and password, then checks that the
 * dependency services are running. The main form opens only if that check does not throw;
 * otherwise the exception message is shown. The credentials are not verified here; the form passes
 * them on to the main form.
 */
using System;

using log4net;

using Siemens.SiPass.Utility.CredentialChangeTool.Common;
using Siemens.SiPass.Utility.CredentialChangeTool.Interfaces;

namespace Siemens.SiPass.Client.Monitoring.Presenter
{
    public class LoginPresenter
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LoginPresenter));
        private readonly ILogin _view;
        private readonly ServiceStopStart _serviceStopStart;

        public LoginPresenter(ILogin view)
        {
            _view = view;
            _serviceStopStart = new ServiceStopStart();
            _view.OnLoginClick += Login;
        }

        private void Login(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(_view.UserName) || string.IsNullOrEmpty(_view.Password))
            {
                _view.ErrorMessage = "Enter the user name and the password";
                return;
            }
            // Clears an earlier validation message before the service check runs.
            _view.ErrorMessage = string.Empty;
            try
            {
                _logger.Info("Start check the dependency services are running");
                _serviceStopStart.CheckDependencyServicesAreRunning();
                _logger.Info("End check the dependency services are running");
            }
            catch (Exception ex)
            {
                _view.ShowMessage(ex.Message);
                return;
            }
            _view.OpenMainForm();
        }
    }
}
