/*
 * Copies a fixed list of PowerShell scripts embedded in the executing assembly into a "Scripts"
 * folder beside the entry assembly, and can delete that folder again. The folder path and folder
 * name are static fields, so every instance reads and writes the same values. ExtractScriptFiles
 * must run first, because it sets the path that both the copy step and DeleteExtractScriptFiles
 * use. Extraction recreates the folder empty and then writes each listed resource into it.
 * Failures are logged and rethrown as a plain Exception that carries only the original message.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Common
{
    public class ScriptFileHandle :IScriptFilesHandle,IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ScriptFileHandle));
        /// <summary>
        /// Null until CreateTempFolderForScriptFiles sets it. Dispose on any instance sets it back
        /// to null for all instances.
        /// </summary>
        private static string folderPath;
        private static string scriptFolderName;


        /// <summary>
        /// The setter writes the static field, so assigning through one instance changes the
        /// location seen by every instance.
        /// </summary>
        public string ScriptFileLocation { get { return folderPath; } set { folderPath = value;  } }
        public string ScriptFolderName { get { return scriptFolderName; } set { scriptFolderName = value; } }


        /// <summary>
        /// Returns true only when the folder existed and was removed with all its contents. It
        /// returns false when the path does not exist, including before extraction when the path is
        /// still null, because Directory.Exists returns false for null.
        /// </summary>
        public bool DeleteExtractScriptFiles()
        {
            try
            {
                if (Directory.Exists(ScriptFileLocation))
                {
                    Directory.Delete(ScriptFileLocation, true);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to delete extracted script folder - Error message:{0}", ex.Message);
                // Only the message survives the rethrow, so callers see neither the original
                // exception type nor its stack trace.
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// The order matters: the folder must exist and folderPath must be set before any file path
        /// is combined with it. The method returns true or throws, because the extraction helper
        /// returns true or throws.
        /// </summary>
        public bool ExtractScriptFiles()
        {
            CreateTempFolderForScriptFiles();
            if (ExtractEmbeddedResourceToTempFolder())
                return true;
            return false;
        }

        /// <summary>
        /// Extracting script and Possible dependent  files from assembly and copies thos files to the script folder
        /// </summary>
        private static bool ExtractEmbeddedResourceToTempFolder()
        {
            try
            {
                // Each resource name is this prefix plus "." plus the file name, for example
                // "Siemens.SiPass.Utility.CredentialChangeTool.Scripts.ProvideRabbitMq.ps1".
                string location = "Siemens.SiPass.Utility.CredentialChangeTool.Scripts";
                var scriptfilelist = new List<string>{"CreateMongodbService.ps1",
                "DeleteRabbitMqGuestUserForDefaultInstance.ps1",
                "EncryptAndWriteToEnvironment.ps1",
                "GetEnvironmentVariable.ps1",
                "GetRabbitMQConfigFilePath.ps1",
                "GetStatusForRabbitMQService.ps1",
                "GetUnencryptedEnvironmentVariable.ps1",
                "ProvideRabbitMq.ps1",
                "RemoveRabbitMqGuestUserAndChangePasswordForSiPassAPIUser.ps1",
                "WriteToEnvironment.ps1",
                "WriteToEnvironmentWithoutEncryption.ps1",
                "SetUnEncryptedEnvironmentVariable.ps1",
                "SetEncryptedEnvironmentVariable.ps1",
                "GetRabbitMQUserInfo.ps1"
                };
                // Files are written in list order. The first failing file stops the loop, and
                // files already written stay in the folder.
                foreach (var name in scriptfilelist)
                    ExtractToFolder(name, location);
                return true;
            }
            catch(Exception ex)
            {
                _logger.ErrorFormat("Failed to extract embeded resource to temp folder -Error message :{0}", ex.Message);
                throw new Exception(ex.Message);
            }
        }

        private static void ExtractToFolder(string sfileName, string manifestLocation)
        {
            // If no resource has this name, the stream is null and reading its Length throws. The
            // caller's catch then logs the error and rethrows it.
            using (Stream embeddedFileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(manifestLocation + "." + sfileName))
            {
                // FileMode.Create overwrites a file of the same name that is already in the
                // folder.
                using (FileStream outputFileStream = new FileStream(Path.Combine(folderPath, sfileName), FileMode.Create))
                {
                    // Copies one byte at a time until the resource's full Length has been written.
                    for (int i = 0; i < embeddedFileStream.Length; i++)
                    {
                        outputFileStream.WriteByte((byte)embeddedFileStream.ReadByte());
                    }

                    outputFileStream.Close();
                }
            }
        }

        /// <summary>
        ///Create the Scripts folder beside the entry assembly.
        /// </summary>
        /// <returns></returns>
        private static void CreateTempFolderForScriptFiles()
        {
            try
            {
                // The folder sits beside the entry assembly's file, not in the system temp
                // directory.
                var assemblyFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                scriptFolderName = "Scripts";
                var temppath = Path.Combine(assemblyFolder, scriptFolderName);
                // An existing folder is deleted recursively, so no script left from an earlier run
                // survives alongside the new copies.
                if (Directory.Exists(temppath))
                    Directory.Delete(temppath, true);

                Directory.CreateDirectory(temppath);
                // folderPath is assigned only after the directory has been created, so a failure
                // leaves the previous value in place.
                folderPath = temppath;
            }
            catch(Exception ex)
            {
                _logger.ErrorFormat("Failed to craete temp folder for script file - Error message :{0}", ex.Message);
                throw new Exception(ex.Message);
            }
        }

        private bool _disposed;
        /// <summary>
        /// Disposing only clears the shared static path. It deletes no files, and because the field
        /// is shared, every other instance also loses the path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if(ScriptFileLocation != null)
                {
                    folderPath = null;
                }
            }

            _disposed = true;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this); //if the object is disposed, finalization is not needed.
        }

    }
}
