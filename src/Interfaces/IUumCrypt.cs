/*
 * Contract for a matching pair of string transforms, one encrypting and one decrypting operator
 * details.
 */
using System.Security.Cryptography;

using log4net;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Siemens.SiPass.Utility.CredentialChangeTool.Common;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Interfaces
{
    public interface IUumCrypt
    {
        string UaaOperatorDetailEncryption(string stringToEncrypt);

        string UaaOperatorDetailDecryption(string stringToDecrypt);
    }
}
