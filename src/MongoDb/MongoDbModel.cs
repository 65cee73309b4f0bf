/*
 * Rotates the password of the MongoDB user whose connection string is kept in an environment
 * variable of the service account. FetchMongoDBUserInfo reads that variable through a PowerShell
 * script run as the given user. It also records the variable name and whether the encrypted or the
 * plain scripts apply. ChangePassword relies on both fields: it sets a new generated password on
 * the database user and writes the rebuilt connection string back through the matching set script.
 * It then rewrites the config file named in the service's registry ImagePath and stops the MongoDB
 * service.
 */
using System;
using System.IO;
using System.Linq;

using log4net;
using MongoDB.Driver;

using Siemens.SiPass.Utility.CredentialChangeTool.Common;
using Siemens.SiPass.Utility.CredentialChangeTool.Common.Model;
using Siemens.SiPass.Utility.CredentialChangeTool.Interfaces;

namespace Siemens.SiPass.Utility.CredentialChangeTool.MongoDb
{
    /// <summary>
    /// Changes the database user's password, stores the new connection string and hardens the
    /// config file. FetchMongoDBUserInfo picks the variable and the set script, so call it first.
    /// </summary>
    public class MongoDbModel : IMongoDbModel
    {
        /// <summary>
        /// Default variable name, used when FetchMongoDBUserInfo gets no key.
        /// </summary>
        private const string MongoDbConnectionString = "SISUITE_ACTIVITY_FEED_DB_URL";
        private const string MongoDbServiceName = "MongoDB_SiPassintegrated";
        private static readonly ILog _logger = LogManager.GetLogger(typeof(MongoDbModel));
        private readonly IScriptFilesHandle _scriptHandle;
        private readonly IValidation _validation;
        private readonly IRegistryHelper _registryHelper;
        private readonly ServiceHelper _servicehelper;
        private readonly Helper helper;
        /// <summary>
        /// Both this field and _isencrypt are set by FetchMongoDBUserInfo; before that call, the
        /// default name and the plain (false) mode apply.
        /// </summary>
        private string _variableName = MongoDbConnectionString;
        private bool _isencrypt;

        public MongoDbModel(IScriptFilesHandle scriptHandle)
        {
            _scriptHandle = scriptHandle;
            _validation = new CredentialValidation();
            _registryHelper = new RegistryHelper();
            _servicehelper = new ServiceHelper();
            helper = new Helper(scriptHandle);
        }

        public bool ChangePassword(MongoUserDetails mongoDbUserDetails, UserDetails serviceLogOnUserDetails)
        {
            try
            {
                var updatedMongoDbUserPassword = _validation.GenerateRandomPassword();
                var connectionString = mongoDbUserDetails.ConnectionString;
                _logger.Info("Start update the password of the mongodb user");
                // The database user changes before the stored connection string does, so if a
                // later step throws, the database already has the new password while the variable
                // still holds the old one.
                new MongoDbConnectionManager(new MongoUrl(connectionString).DatabaseName, connectionString).UpdateUser(mongoDbUserDetails.Username, updatedMongoDbUserPassword);
                _logger.Info("End update the password of the mongodb user");

                var updatedConnectionString = "mongodb://" + mongoDbUserDetails.Username + ":" + updatedMongoDbUserPassword + "@" + connectionString.Substring(connectionString.LastIndexOf('@') + 1);
                // The trailing space separates the script name from the quoted arguments that
                // GetExecutionCommand appends.
                var script = _isencrypt ? "SetEncryptedEnvironmentVariable.ps1 " : "SetUnEncryptedEnvironmentVariable.ps1 ";
                var powerShellscript = helper.GetExecutionCommand(script, _variableName, updatedConnectionString, serviceLogOnUserDetails);
                _logger.Info("Start update the mongodb connection string into the user environment variable");
                new ImpersonatorManager(serviceLogOnUserDetails.Username, serviceLogOnUserDetails.Password).RunPowershellScriptAsServiceUser(powerShellscript);
                _logger.Info("End update the mongodb connection string into the user environment variable");

                var mongoDbConfigFile = GetMongoDbConfigPath();
                // Lines pass through SetBindIpToLocalhost and then EnforceAuthentication before
                // the file is rewritten as a whole.
                var lines = MongoDbConfigManager.SetBindIpToLocalhost(File.ReadAllLines(mongoDbConfigFile).ToList()).ToList();
                File.WriteAllLines(mongoDbConfigFile, MongoDbConfigManager.EnforceAuthentication(lines));
                // The service list start that follows reads the new config only after this stop.
                _servicehelper.StopServiceWithSc(MongoDbServiceName, 300);
                return true;
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to change the password for mongodb user - Error message:{0} ", ex.Message);
                throw new Exception(ex.Message);
            }
        }

        public MongoUserDetails FetchMongoDBUserInfo(UserDetails logOnUserInfo, string key = "")
        {
            _variableName = string.IsNullOrEmpty(key) ? MongoDbConnectionString : key;
            // Any installed version text containing "2.76" selects the unencrypted scripts; all
            // others use the encrypted ones.
            _isencrypt = !VersionUtil.InstalledVersion.Contains("2.76");
            var script = _isencrypt ? "GetEnvironmentVariable.ps1" : "GetUnencryptedEnvironmentVariable.ps1";
            // Builds a relative path such as .\<folder>\GetEnvironmentVariable.ps1 'NAME', which
            // resolves because Program sets the current directory to the executable's folder.
            var mongoDbConnScript = ".\\" + _scriptHandle.ScriptFolderName + "\\" + script + " '" + _variableName + "'";
            var impersonatormanager = new ImpersonatorManager(logOnUserInfo.Username, logOnUserInfo.Password);
            _logger.InfoFormat("Start get the mongodb userinformation from the user environment variable, SiPass Installed Version:{0}", VersionUtil.InstalledVersion);
            var result = impersonatormanager.RunPowershellScriptAsServiceUser(mongoDbConnScript).Trim();
            _logger.Info("End get the mongodb userinformation from the user environment variable");
            // Empty script output yields null rather than an exception; the presenter reports it
            // as unreadable details.
            if (string.IsNullOrEmpty(result))
            {
                _logger.Info("Mongodb userinfo getting failed");
                return null;
            }
            // Non-empty output that is not a valid MongoDB URL makes MongoUrl throw to the caller.
            var mongoUrl = new MongoUrl(result);
            return new MongoUserDetails { Username = mongoUrl.Username, Password = mongoUrl.Password, ConnectionString = result };
        }

        public bool GetMongoDbConfigFileAccess()
        {
            try
            {
                var mongoDbConfigFile = GetMongoDbConfigPath();
                if (File.Exists(mongoDbConfigFile))
                {
                    // FileMode.Open with default access asks for read and write. A file this user
                    // cannot write, or one locked by another process, throws and is reported as
                    // false.
                    using (var fileStream = new FileStream(mongoDbConfigFile, FileMode.Open))
                    {
                        return fileStream.CanRead && fileStream.CanWrite;
                    }
                }
                _logger.Info("MongoDB config file is not existed");
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Getting mongodb config file access Failed -Error : {0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The path after --config in the service's ImagePath, quoted or not.
        /// </summary>
        private string GetMongoDbConfigPath()
        {
            var imagePath = (string)_registryHelper.GetValueFrom64BitLocalMachineRegistry(@"CurrentControlSet\Services\" + MongoDbServiceName, "ImagePath");
            // Takes the text after the first --config; e.g. ...mongod.exe --config
            // "C:\m\mongod.cfg" --service gives C:\m\mongod.cfg, and an unquoted path ends at the
            // first space. With no --config, IndexOf gives -1 and the text from index 7 is used.
            var configPath = imagePath.Substring(imagePath.IndexOf("--config") + "--config".Length).Trim();
            if (configPath.StartsWith("\""))
                return configPath.Substring(1, configPath.IndexOf('"', 1) - 1);
            return configPath.Split(' ')[0];
        }
    }
}
