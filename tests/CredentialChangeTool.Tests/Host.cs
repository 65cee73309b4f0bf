/*
 * Shared paths and helpers for the tests, plus fake login and main views. The fakes record
 * messages in lists and raise their events when a test calls the matching Click or Load method.
 * Every path hangs off the STUB_HOST environment variable: the services log, the per-service state
 * files, the environment variable files and the two service config files. A typical flow extracts
 * the scripts, builds a presenter on a FakeMainView and raises its load events, then inspects the
 * view's properties and message lists. The assembly attribute runs tests one at a time because
 * they share these files and the registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using Siemens.SiPass.Client.Monitoring.Presenter;
using Siemens.SiPass.Utility.CredentialChangeTool.Common;
using Siemens.SiPass.Utility.CredentialChangeTool.Interfaces;
using Siemens.SiPass.Utility.CredentialChangeTool.View;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Siemens.SiPass.Utility.CredentialChangeTool.Tests
{
    /// <summary>
    /// The stand-in host that stubs/host.sh set up, and the views the presenters drive.
    /// </summary>
    internal static class Host
    {
        /// <summary>
        /// If STUB_HOST is unset, Root is null and the Path.Combine calls below throw in the static
        /// initializer. The first use of Host then fails with a TypeInitializationException.
        /// </summary>
        public static readonly string Root = Environment.GetEnvironmentVariable("STUB_HOST");
        public static readonly string ServicesLog = Path.Combine(Root, "services.log");
        public static readonly string RabbitMQConfig = Path.Combine(Root, "install", "RabbitMQ", "rabbitmq.config");
        public static readonly string MongoDbConfig = Path.Combine(Root, "install", "MongoDB", "mongod.cfg");
        /// <summary>
        /// The default log-on account of every FakeMainView, so presenters get credentials without
        /// a login step.
        /// </summary>
        public static readonly UserDetails ServiceAccount = new UserDetails { Username = @".\svcuser", Password = "secret" };

        public static ScriptFileHandle ExtractScripts()
        {
            var scriptHandle = new ScriptFileHandle();
            // The bool that ExtractScriptFiles returns is dropped, and the handle is returned
            // whether or not extraction succeeded.
            scriptHandle.ExtractScriptFiles();
            return scriptHandle;
        }

        public static FakeMainView LoadMainView()
        {
            var view = new FakeMainView();
            // The presenter is not stored; only the view is returned after its load events have
            // been raised.
            new MainPresenter(view, ExtractScripts());
            view.Load();
            return view;
        }

        public static string Service(string name) => Path.Combine(Root, "services", name);

        public static string Variable(string name) => Path.Combine(Root, "environment", name);

        public static string ReadEncryptedVariable(string name) =>
            System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(Variable(name))));

        public static string[] ClearServicesLog()
        {
            // A missing log gives an empty array. The log is then truncated, so each call returns
            // only the lines written since the previous call.
            var lines = File.Exists(ServicesLog) ? File.ReadAllLines(ServicesLog) : new string[0];
            File.WriteAllText(ServicesLog, string.Empty);
            return lines;
        }

        public static int RabbitMQCtl(params string[] arguments)
        {
            // Arguments are joined with single spaces and not quoted, so an argument containing a
            // space reaches rabbitmqctl as two. Standard output is read to the end before
            // WaitForExit, and only the exit code is returned.
            using (var process = Process.Start(new ProcessStartInfo("rabbitmqctl", "-q " + string.Join(" ", arguments)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }

    /// <summary>
    /// A test sets UserName and Password, then calls ClickLogin to raise OnLoginClick. OpenMainForm
    /// only sets a flag, and every ShowMessage text is kept in Messages for assertions.
    /// </summary>
    internal class FakeLoginView : ILogin
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ErrorMessage { get; set; }
        public List<string> Messages { get; } = new List<string>();
        public bool MainFormOpened { get; private set; }
        public event EventHandler OnLoginClick;

        public void ClickLogin() => OnLoginClick?.Invoke(this, EventArgs.Empty);
        public void OpenMainForm() => MainFormOpened = true;
        public void ShowMessage(string message) => Messages.Add(message);
    }

    internal class FakeMainView : IMainForm
    {
        /// <summary>
        /// Defaults to Host.ServiceAccount, so presenters see a logged-on user without going
        /// through FakeLoginView.
        /// </summary>
        public UserDetails LogOnUserDetails { get; set; } = Host.ServiceAccount;
        public UserDetails RabbitMQUserInfo { get; set; }
        public MongoUserDetails MongoDBUserInfo { get; set; }
        public UUMUserDetails UUMUserInfo { get; set; }
        public string ErrorMessage { get; set; }
        public List<string> Messages { get; } = new List<string>();
        /// <summary>
        /// Error messages go to Messages and information messages to InfoMessages, so tests can
        /// tell the two kinds of dialog apart.
        /// </summary>
        public List<string> InfoMessages { get; } = new List<string>();
        public event EventHandler OnLoadRabbitMQDetails;
        public event EventHandler OnLoadMongoDBDetails;
        public event EventHandler OnLoadUUMDetails;
        public event EventHandler OnChangeRabbitMQPassword;
        public event EventHandler OnChangeMongoDBPassword;
        public event EventHandler OnChangeUUMPassword;

        public void ShowMessage(string message) => Messages.Add(message);
        public void ShowInfoMessage(string message) => InfoMessages.Add(message);

        /// <summary>
        /// Raises the three load events in the order MainForm's Load does.
        /// </summary>
        public void Load()
        {
            OnLoadRabbitMQDetails?.Invoke(this, EventArgs.Empty);
            OnLoadMongoDBDetails?.Invoke(this, EventArgs.Empty);
            OnLoadUUMDetails?.Invoke(this, EventArgs.Empty);
        }

        public void ClickChangeRabbitMQ() => OnChangeRabbitMQPassword?.Invoke(this, EventArgs.Empty);
        public void ClickChangeMongoDB() => OnChangeMongoDBPassword?.Invoke(this, EventArgs.Empty);
        public void ClickChangeUUM() => OnChangeUUMPassword?.Invoke(this, EventArgs.Empty);
    }
}
