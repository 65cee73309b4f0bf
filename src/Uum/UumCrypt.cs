/*
 * Turns the UAA operator password into storable text and back, as exact inverses: encryption goes
 * UTF-8, protect, Base64, and decryption goes Base64, unprotect, UTF-8. Both methods log a failure
 * and rethrow it as a plain Exception with only its message.
 */
using System;
using System.Security.Cryptography;
using System.Text;

using log4net;

using Siemens.SiPass.Utility.CredentialChangeTool.Interfaces;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Uum
{
    /// <summary>
    /// DPAPI with the machine's key, as Base64 text.
    /// </summary>
    public class UumCrypt : IUumCrypt
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UumCrypt));

        public string UaaOperatorDetailEncryption(string stringToEncrypt)
        {
            try
            {
                // No extra entropy is passed, and the scope ties the value to this machine, so
                // another machine cannot unprotect it.
                return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(stringToEncrypt), null, DataProtectionScope.LocalMachine));
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to encrypt the uaa operator detail - Error message:{0}", ex.Message);
                throw new Exception(ex.Message);
            }
        }

        public string UaaOperatorDetailDecryption(string stringToDecrypt)
        {
            try
            {
                // Text that is not Base64, or that was protected on another machine, throws here.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stringToDecrypt), null, DataProtectionScope.LocalMachine));
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to decrypt the uaa operator detail - Error message:{0}", ex.Message);
                throw new Exception(ex.Message);
            }
        }
    }
}
