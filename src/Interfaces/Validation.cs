using System;


namespace Siemens.SiPass.Utility.CredentialChangeTool.Interfaces
{    
    /// <summary>
    /// Generates the passwords used for the new credentials.
    /// </summary>
    public interface IValidation
    {
        /* Generates the random password with alphanumeric and special characters containing lower and upper case characters */
        string GenerateRandomPassword();
    }

    /* Enum to hold the password strength */
    public enum PasswordStrength
    {
        /// <summary>
        /// Values rise with strength, so strengths can be compared numerically. Blank is 0 for an
        /// empty password.
        /// </summary>
        Blank = 0,

        VeryWeak = 1,

        Weak = 2,

        Medium = 3,

        Strong = 4,

        VeryStrong = 5,
    }
}
