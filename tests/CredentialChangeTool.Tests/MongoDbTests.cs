using System.Collections.Generic;
using System.IO;
using System.Linq;

using MongoDB.Bson;
using MongoDB.Driver;
using Siemens.SiPass.Utility.CredentialChangeTool.MongoDb;
using Xunit;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Tests
{
    public class MongoDbTests
    {
        private const string DatabaseUrl = "SISUITE_ACTIVITY_FEED_DB_URL";

        /// <summary>
        /// A new application name gives a new connection pool, so the password is checked anew.
        /// </summary>
        private static void Ping(string url)
        {
            new MongoClient(url + "&appname=" + System.Guid.NewGuid()).GetDatabase(new MongoUrl(url).DatabaseName).RunCommand<BsonDocument>(new BsonDocument("ping", 1));
        }

        [Fact]
        public void LoadShowsTheUserOfTheDatabaseUrl()
        {
            Assert.Equal("dbuser", Host.LoadMainView().MongoDBUserInfo.Username);
        }

        [Fact]
        public void MissingConfigFileShowsAnErrorAndChangesNothing()
        {
            var view = Host.LoadMainView();
            var url = File.ReadAllText(Host.Variable(DatabaseUrl));
            Host.ClearServicesLog();
            File.Move(Host.MongoDbConfig, Host.MongoDbConfig + ".moved");
            try
            {
                view.ClickChangeMongoDB();
                Assert.False(string.IsNullOrEmpty(view.ErrorMessage));
                Assert.Empty(view.InfoMessages);
                Assert.Equal(url, File.ReadAllText(Host.Variable(DatabaseUrl)));
                Assert.Empty(Host.ClearServicesLog());
            }
            finally
            {
                File.Move(Host.MongoDbConfig + ".moved", Host.MongoDbConfig);
            }
        }

        [Fact]
        public void ChangeSetsANewDatabasePasswordStoresItAndHardensTheConfig()
        {
            var view = Host.LoadMainView();
            var oldUrl = view.MongoDBUserInfo.ConnectionString;
            Host.ClearServicesLog();

            view.ClickChangeMongoDB();

            Assert.Empty(view.Messages);
            Assert.Single(view.InfoMessages);
            var newUrl = Host.ReadEncryptedVariable(DatabaseUrl);
            Assert.Equal(newUrl, view.MongoDBUserInfo.ConnectionString);
            Assert.NotEqual(oldUrl, newUrl);
            Ping(newUrl);
            Assert.Throws<MongoAuthenticationException>(() => Ping(oldUrl));
            var config = File.ReadAllLines(Host.MongoDbConfig);
            Assert.Contains("  bindIp: 127.0.0.1", config);
            Assert.Contains("  authorization: enabled", config);
            var services = Host.ClearServicesLog().ToList();
            Assert.True(services.IndexOf("stop SiPassServer") >= 0 && services.IndexOf("stop SiPassServer") < services.IndexOf("stop MongoDB_SiPassintegrated"));
            Assert.True(services.IndexOf("stop MongoDB_SiPassintegrated") < services.IndexOf("start MongoDB_SiPassintegrated"));
            Assert.Contains("start SiPassServer", services);
        }

        private static List<string> Lines(params string[] lines) => lines.ToList();

        [Fact]
        public void SetBindIpToLocalhostAddsTheBlockInsertsTheKeyOrRewritesIt()
        {
            Assert.Equal(Lines("storage:", "  dbPath: x", "", "net:", "  bindIp: 127.0.0.1"),
                MongoDbConfigManager.SetBindIpToLocalhost(Lines("storage:", "  dbPath: x")));
            Assert.Equal(Lines("net:", "    bindIp: 127.0.0.1", "    port: 27017"),
                MongoDbConfigManager.SetBindIpToLocalhost(Lines("net:", "    port: 27017")));
            Assert.Equal(Lines("net:", "  bindIp: 127.0.0.1"),
                MongoDbConfigManager.SetBindIpToLocalhost(Lines("net:")));
            Assert.Equal(Lines("net:", "   bindIp: 127.0.0.1", "   port: 27017"),
                MongoDbConfigManager.SetBindIpToLocalhost(Lines("net:", "   bindIp: 0.0.0.0", "   port: 27017")));
            Assert.Equal(Lines("net:", "#  bindIp: 10.0.0.1", "  bindIp: 127.0.0.1"),
                MongoDbConfigManager.SetBindIpToLocalhost(Lines("net:", "#  bindIp: 10.0.0.1", "  bindIp: 0.0.0.0")));
            Assert.Equal(Lines("#net:", "", "net:", "  bindIp: 127.0.0.1", "  port: 27017"),
                MongoDbConfigManager.SetBindIpToLocalhost(Lines("#net:", "", "net:", "  port: 27017")));
        }

        [Fact]
        public void EnforceAuthenticationAddsTheBlockInsertsTheKeyOrRewritesIt()
        {
            Assert.Equal(Lines("net:", "  port: 27017", "", "security:", "  authorization: enabled"),
                MongoDbConfigManager.EnforceAuthentication(Lines("net:", "  port: 27017")));
            Assert.Equal(Lines("security:", "    authorization: enabled", "    keyFile: k"),
                MongoDbConfigManager.EnforceAuthentication(Lines("security:", "    keyFile: k")));
            Assert.Equal(Lines("security:", "  authorization: enabled"),
                MongoDbConfigManager.EnforceAuthentication(Lines("security:", "  authorization: disabled")));
            Assert.Equal(Lines("security:", "#  authorization: disabled", "  authorization: enabled"),
                MongoDbConfigManager.EnforceAuthentication(Lines("security:", "#  authorization: disabled", "  authorization: disabled")));
            Assert.Equal(Lines("#security:", "", "security:", "  authorization: enabled", "  keyFile: k"),
                MongoDbConfigManager.EnforceAuthentication(Lines("#security:", "", "security:", "  keyFile: k")));
        }

        [Fact]
        public void ChangeAuthorizationDisabledAddsTheBlockInsertsTheKeyOrRewritesIt()
        {
            Assert.Equal(Lines("net:", "", "security:", "  authorization: disabled"),
                MongoDbConfigManager.ChangeAuthorizationDisabled(Lines("net:")));
            Assert.Equal(Lines("security:", "  authorization: disabled", "  keyFile: k"),
                MongoDbConfigManager.ChangeAuthorizationDisabled(Lines("security:", "  keyFile: k")));
            Assert.Equal(Lines("security:", "  authorization: disabled"),
                MongoDbConfigManager.ChangeAuthorizationDisabled(Lines("security:", "  authorization: enabled # x")));
        }
    }
}
