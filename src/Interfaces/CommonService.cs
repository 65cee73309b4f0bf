/*
 * Three plain data holders for login details with no behavior: one has only a username and
 * password, one adds a connection string, and one adds a last connect status code and error text.
 */
namespace Siemens.SiPass.Utility.CredentialChangeTool.Interfaces
{
    public class UUMUserDetails
    {
        public string Username { get; set; }
        public string Password { get; set;}
        public int LastConnectStatus { get; set; }
        public string LastConnectError { get; set; }
    }

    public class UserDetails
    {
        public string Username { get; set;}
        public string Password { get; set; }
    }

    public class MongoUserDetails
    {
        public string Username { get; set; }
        public string Password { get; set;}
        public string ConnectionString { get; set; }
    }
}
