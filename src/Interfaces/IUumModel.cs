using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using log4net;

using Siemens.SiPass.Utility.CredentialChangeTool.Common;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Interfaces
{
    public interface IUumModel
    {
        /* Method to process & save the password in uum_settings table and update the backend component password */
        bool ChangePassword();

        /// <summary>
        /// Restarts the services that depend on the user-management password once it has changed.
        /// </summary>
        void RestartUUMRelatedServices();
        
        void CheckApacheService();

        /* Method to fetch the User details */
        UUMUserDetails FetchUUMDetails();
    }
}
