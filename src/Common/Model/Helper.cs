using log4net;

using Siemens.SiPass.Utility.CredentialChangeTool.Interfaces;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Common.Model
{
    public class Helper
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Helper));
        private readonly IScriptFilesHandle _scriptHandle;

        public Helper(IScriptFilesHandle scriptHandle)
        {
            _scriptHandle = scriptHandle;
        }

        /// <summary>
        /// The script name is followed directly by the quoted name and value, so it carries its own
        /// trailing space. The value is never logged.
        /// </summary>
        public string GetExecutionCommand(string scriptName, string name, string value, UserDetails serviceLogOnUserDetails)
        {
            _logger.InfoFormat("Prepare the script {0} to set {1} for the user {2}", scriptName.Trim(), name, serviceLogOnUserDetails.Username);
            return "-executionpolicy remotesigned  -File .\\" + _scriptHandle.ScriptFolderName + "\\" + scriptName + "\"" + name + "\" \"" + value + "\"";
        }
    }
}
