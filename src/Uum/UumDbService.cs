/*
 * Reads and updates the UUM settings document in MongoDB. The constructor trims the connection
 * string before parsing, so surrounding whitespace is tolerated. FetchUaaOperatorDetails maps the
 * first document found onto UUMUserDetails. UpdateUaaOperatorPasswordInDb sets the Password field
 * of the document whose Username matches. Both log, then rethrow any failure as a plain Exception
 * with the original message.
 */
using System;

using log4net;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

using Siemens.SiPass.Utility.CredentialChangeTool.Interfaces;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Uum
{
    /// <summary>
    /// The uum_settings collection in the database of the connection string holds one document
    /// whose fields are named as UUMUserDetails' properties.
    /// </summary>
    public class UumDbService : IUumDbService
    {
        private const string UumSettingsCollection = "uum_settings";
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UumDbService));
        private readonly IMongoCollection<BsonDocument> _uumSettings;

        public UumDbService(string connectionString)
        {
            var mongoUrl = new MongoUrl(connectionString.Trim());
            _uumSettings = new MongoClient(mongoUrl).GetDatabase(mongoUrl.DatabaseName).GetCollection<BsonDocument>(UumSettingsCollection);
        }

        public UUMUserDetails FetchUaaOperatorDetails()
        {
            try
            {
                _logger.Info("Start fetch the uaa operator details from the uum settings");
                // An empty filter matches every document; if there are several, the one the server
                // returns first is used, and an empty collection gives null.
                var uumSettings = _uumSettings.Find(new BsonDocument()).FirstOrDefault();
                _logger.Info("End fetch the uaa operator details from the uum settings");
                if (uumSettings == null)
                    return null;
                // _id is removed so that only the settings fields reach the mapping onto
                // UUMUserDetails.
                uumSettings.Remove("_id");
                return BsonSerializer.Deserialize<UUMUserDetails>(uumSettings);
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to fetch the uaa operator details - Error message:{0}", ex.Message);
                throw new Exception(ex.Message);
            }
        }

        public bool UpdateUaaOperatorPasswordInDb(string uaaUsername, string newPassword)
        {
            try
            {
                _logger.Info("Start update the uaa operator password in the uum settings");
                var result = _uumSettings.UpdateOne(Builders<BsonDocument>.Filter.Eq("Username", uaaUsername), Builders<BsonDocument>.Update.Set("Password", newPassword));
                _logger.InfoFormat("End update the uaa operator password in the uum settings - Matched:{0}", result.MatchedCount);
                // MatchedCount, not ModifiedCount, decides the result, so writing a password equal
                // to the stored one still returns true; a Username with no match returns false.
                return result.MatchedCount > 0;
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("Failed to update the uaa operator password - Error message:{0}", ex.Message);
                throw new Exception(ex.Message);
            }
        }
    }
}
