/*
 * Contract for the message broker account: reading its details, changing its password, disabling
 * remote access, restarting the service and checking config access and connectivity.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using log4net;
using Siemens.SiPass.Utility.CredentialChangeTool.Common;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Interfaces
{
    public interface IRabbitMQModel
    {
        /// <summary>
        /// A public read/write string that callers can inspect after broker operations.
        /// </summary>
        string output { get; set; }

        bool ChangePassword(UserDetails rabbitMQUserDetails, UserDetails serviceLogOnUserDetails);

        bool DisableRemoteAccess();

        UserDetails FetchRabbitMQUserInfo(UserDetails logOnUserInfo);

        void StopAndStartService();

        bool GetRabbitMQconfigFileAccess();

        bool CheckRabbitMQConnectivity();
    }
}
