using log4net;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Siemens.SiPass.Utility.CredentialChangeTool.Common;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Common
{
    /// <summary>
    /// Scripts are extracted before use and deleted afterwards.
    /// </summary>
    public interface IScriptFilesHandle
    {
        /* Source file location to read the Script Files */
        string ScriptFolderName { get; set; }

        /* Destination file location to save the Script Files */
        string ScriptFileLocation { get; set; }

        /* Method to extract the script files to the script file location */
        bool ExtractScriptFiles();

        /// <summary>
        /// Removes the extracted script files. Returns true if this succeeded.
        /// </summary>
        bool DeleteExtractScriptFiles();
    }
}
