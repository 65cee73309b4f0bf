/*
 * Contract for a document database account: fetching its user details from the logon user's
 * details, changing its password with the service logon details, and checking access to its config
 * file.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.IdGenerators;
using MongoDB.Driver;
using MongoDB.Driver.Core.Operations;

using log4net;

using Siemens.SiPass.Utility.CredentialChangeTool.Common;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Interfaces
{
    public interface IMongoDbModel
    {
        bool ChangePassword(MongoUserDetails mongoDbUserDetails, UserDetails serviceLogOnUserDetails);

        /// <summary>
        /// The key is optional and defaults to an empty string.
        /// </summary>
        MongoUserDetails FetchMongoDBUserInfo(UserDetails logOnUserInfo, string key = "");

        bool GetMongoDbConfigFileAccess();
    }
}
