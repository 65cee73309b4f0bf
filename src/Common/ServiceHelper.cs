/*
 * Starts, stops and checks Windows services by running sc.exe and searching its text output for
 * state words. A change first queries the service. It is skipped when the output contains the
 * ServiceNotInstalled code or already shows the wanted state. Otherwise the command is sent and
 * the state is polled until it appears or the timeout runs out, which throws.
 */
using System;
using System.Threading;

using log4net;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Common
{
    /// <summary>
    /// Controls Windows services through sc.exe. The wait is in seconds, and the state is queried
    /// once a second.
    /// </summary>
    public class ServiceHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ServiceHelper));
        private const string ServiceNotInstalled = "1060";
        private readonly ProcessHelper _processHelper = new ProcessHelper();

        public void StartServiceWithSc(string serviceName, int timeoutInSeconds)
        {
            ChangeServiceState(serviceName, "start", "RUNNING", timeoutInSeconds);
        }

        public void StopServiceWithSc(string serviceName, int timeoutInSeconds)
        {
            ChangeServiceState(serviceName, "stop", "STOPPED", timeoutInSeconds);
        }

        public bool IsServiceRunning(string serviceName)
        {
            // This is a substring test on the whole query output, so a missing service, or one in
            // any other state, reports false.
            return QueryService(serviceName).Contains("RUNNING");
        }

        private void ChangeServiceState(string serviceName, string command, string wantedState, int timeoutInSeconds)
        {
            var state = QueryService(serviceName);
            if (state.Contains(ServiceNotInstalled))
            {
                _logger.InfoFormat("{0} service is not installed, {1} is skipped", serviceName, command);
                return;
            }
            if (state.Contains(wantedState))
            {
                _logger.InfoFormat("{0} service is already {1}", serviceName, wantedState);
                return;
            }

            _logger.InfoFormat("Start {0} the {1} service", command, serviceName);
            RunSc(command, serviceName);
            // Polls at most timeoutInSeconds times with a one-second pause after each miss, so 300
            // gives about five minutes plus query time. Zero or a negative value throws right
            // after the command is sent, without a check.
            for (int second = 0; second < timeoutInSeconds; second++)
            {
                if (QueryService(serviceName).Contains(wantedState))
                {
                    _logger.InfoFormat("End {0} the {1} service", command, serviceName);
                    return;
                }
                Thread.Sleep(1000);
            }
            var message = string.Format("{0} service did not {1} within {2} seconds", serviceName, command, timeoutInSeconds);
            _logger.Error(message);
            throw new Exception(message);
        }

        private string QueryService(string serviceName)
        {
            return RunSc("query", serviceName);
        }

        private string RunSc(string command, string serviceName)
        {
            // The name is quoted so that a name with spaces stays one argument, e.g. stop
            // "MongoDB_SiPassintegrated".
            var startInfo = _processHelper.CreateProcessStartInfo("sc.exe", command + " \"" + serviceName + "\"");
            return _processHelper.RunProcessWithLog(startInfo);
        }
    }
}
