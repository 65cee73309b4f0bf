/*
 * Starts the tool. It configures log4net, extracts the helper scripts beside the executable, and
 * runs the login form with its presenter as the message loop. The script handle lives for the
 * whole session, and the finally block deletes the extracted scripts whether the form closes
 * normally or startup throws.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using log4net;
using log4net.Config;

using Siemens.SiPass.Client.Monitoring.Presenter;
using Siemens.SiPass.Utility.CredentialChangeTool.Common;
using Siemens.SiPass.Utility.CredentialChangeTool.View;

namespace Siemens.SiPass.Utility.CredentialChangeTool
{
    internal static class Program
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Program));

        [STAThread]
        private static void Main()
        {
            XmlConfigurator.Configure();
            using (var scriptHandle = new ScriptFileHandle())
            {
                try
                {
                    // The scripts are run through relative paths beside the executable.
                    Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
                    // Runs after the current directory is set, so later relative script paths
                    // start from the executable's folder.
                    scriptHandle.ExtractScriptFiles();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    var loginForm = new LoginForm(scriptHandle);
                    // The presenter stays alive only through the handler it attaches to the form's
                    // OnLoginClick event.
                    new LoginPresenter(loginForm);
                    Application.Run(loginForm);
                }
                catch (Exception ex)
                {
                    _logger.ErrorFormat("Failed to start the credential change tool - Error message:{0}", ex.Message);
                    Terminal.WriteWarning("The credential change tool could not start.", ex.Message);
                }
                finally
                {
                    scriptHandle.DeleteExtractScriptFiles();
                }
            }
        }
    }
}
