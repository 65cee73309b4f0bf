using log4net;
using MongoDB.Bson;
using MongoDB.Driver;
using System;

namespace Siemens.SiPass.Utility.CredentialChangeTool.MongoDb
{
    /// <summary>
    /// To manage MongoDB database connections and operations.
    /// </summary>
    public class MongoDbConnectionManager
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(MongoDbConnectionManager));
        private readonly IMongoDatabase _db;
        private readonly string _databaseName;

        /// <summary>
        /// Instantiates new MongoDbConnectionManager object.
        /// </summary>
        /// <param name="databaseName">Name of database.</param>
        /// <param name="connectionString">Connection string</param>
        public MongoDbConnectionManager(string databaseName, string connectionString)
        {
            // The trimmed name is the one used to select the database for all later commands.
            _databaseName = databaseName.Trim();
            var mongoClientSettings = MongoClientSettings.FromUrl(new MongoUrl(connectionString.Trim()));
            // TLS is required, with certificate and revocation checks. Both connecting and waiting
            // for a pooled connection give up after 30 seconds.
            mongoClientSettings.SslSettings = new SslSettings();
            mongoClientSettings.SslSettings.CheckCertificateRevocation = true;
            mongoClientSettings.UseSsl = true;
            mongoClientSettings.VerifySslCertificate = true;
            mongoClientSettings.ConnectTimeout = new TimeSpan(0, 0, 30);
            mongoClientSettings.WaitQueueTimeout = new TimeSpan(0, 0, 30);

            var client = new MongoClient(mongoClientSettings);
            _db = client.GetDatabase(_databaseName);
        }

        /// <summary>
        /// Probes if the database is alive.
        /// </summary>
        /// <returns>True if database is alive.</returns>
        /// <param name="connectionString">Connection string</param>
        public bool ProbeAlive(string connectionString)
        {   
            var client = new MongoClient(connectionString.Trim());
            client.GetDatabase("events");
            return true;
        }

        /// <summary>
        /// To update mongodb user's password
        /// </summary>
        /// <param name="username">username of mongodb</param>
        /// <param name="password">password of mongodb</param>
        /// <returns>passes true, if update is success else exception with message</returns>
        public bool UpdateUser(string username, string password)
        {
            try
            {
                // updateUser runs against the database selected in the constructor, so the user
                // has to be defined there. The username is trimmed, but the password is sent
                // exactly as given.
                var command = new BsonDocument
                {
                    { "updateUser", username.Trim() },
                    { "pwd", password },
                };
                _db.RunCommand<BsonDocument>(command);
            }
            catch(Exception ex)
            {
                // Only the message is logged and rethrown, so callers receive a plain Exception
                // and not the driver's exception type.
                _logger.ErrorFormat("Failed to update mongodb user - Error message {0}", ex.Message);
                throw new Exception(ex.Message);
            }
            // This is reached only when the command completed without throwing.
            return true;
        }
    }
}
