/*
 * Contract for reading operator details from a database and updating that operator's stored
 * password.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

using log4net;

using Siemens.SiPass.Utility.CredentialChangeTool.Common;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Interfaces
{
    public interface IUumDbService
    {
        UUMUserDetails FetchUaaOperatorDetails();

        bool UpdateUaaOperatorPasswordInDb(string uaaUsername, string newPassword);
    }
}
