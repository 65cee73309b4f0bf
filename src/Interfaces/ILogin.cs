using System;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Interfaces
{
    /// <summary>
    /// Login view contract. The presenter reads the credentials from it and reports back through
    /// ErrorMessage or ShowMessage.
    /// </summary>
    public interface ILogin
    {
        string UserName { get; set; }
        string Password { get; set; }

        string ErrorMessage { get; set; }

        /* Event for button */
        event EventHandler OnLoginClick;

        /* Method to Open Main Page */
        void OpenMainForm();

        void ShowMessage(string message);
    }
}
