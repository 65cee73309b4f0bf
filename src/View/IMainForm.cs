/*
 * View contract for the main form. The presenter sets the three account detail properties and the
 * error text, and listens to paired load and change events for each account.
 */
using System;

using Siemens.SiPass.Utility.CredentialChangeTool.Interfaces;

namespace Siemens.SiPass.Utility.CredentialChangeTool.View
{
    public interface IMainForm
    {
        UserDetails LogOnUserDetails { get; set; }

        UserDetails RabbitMQUserInfo { get; set; }

        MongoUserDetails MongoDBUserInfo { get; set; }

        UUMUserDetails UUMUserInfo { get; set; }

        string ErrorMessage { get; set; }

        /// <summary>
        /// Two message methods let the presenter show errors and plain information differently.
        /// </summary>
        void ShowMessage(string message);

        void ShowInfoMessage(string message);

        /* Events trigger to fetch respective user details */
        event EventHandler OnLoadRabbitMQDetails;
        event EventHandler OnLoadMongoDBDetails;
        event EventHandler OnLoadUUMDetails;

        /* Events trigger to change the respective password */
        event EventHandler OnChangeRabbitMQPassword;
        event EventHandler OnChangeMongoDBPassword;
        event EventHandler OnChangeUUMPassword;
    }

    /// <summary>
    /// Parameterless callback type for showing the login view.
    /// </summary>
    public delegate void ShowLogin();
}
