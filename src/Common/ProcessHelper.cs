/*
 * Builds hidden, non-shell process settings with both output streams redirected, then runs a
 * process to completion and returns its standard output. Standard error is read asynchronously
 * while standard output is read synchronously, so neither pipe can fill and stall the child. Only
 * the error text and the exit code are logged.
 */
using System;
using System.Diagnostics;

using log4net;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Common
{
    /// <summary>
    /// Runs the tool's helper processes. Arguments and standard output carry passwords, so neither is logged.
    /// </summary>
    public class ProcessHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ProcessHelper));

        public ProcessStartInfo CreateProcessStartInfo(string fileName, string arguments)
        {
            return new ProcessStartInfo(fileName, arguments)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }

        public string RunProcessWithLog(ProcessStartInfo startInfo)
        {
            try
            {
                _logger.InfoFormat("Start run the process {0}", startInfo.FileName);
                using (var process = Process.Start(startInfo))
                {
                    var errorOutput = process.StandardError.ReadToEndAsync();
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    _logger.InfoFormat("End run the process {0} - Exit code:{1} - Error output:{2}", startInfo.FileName, process.ExitCode, errorOutput.Result);
                    // A non-zero exit code raises nothing; the caller gets the output text
                    // whatever the outcome.
                    return output;
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to run the process {0} - Error message:{1}", startInfo.FileName, ex.Message);
                // Any failure, including a process that cannot start, is logged and rethrown as a
                // plain Exception that carries only the message.
                throw new Exception(ex.Message);
            }
        }
    }
}
