/*
 * Generates 16-character passwords from a cryptographic random source, with at least one uppercase
 * letter, one lowercase letter, one digit and one special character. Positions 0 to 3 each take
 * one character from their own class. The other twelve come from all classes joined together. A
 * Fisher-Yates shuffle then moves the guaranteed characters to random places.
 */
using System;
using System.Security.Cryptography;

using Siemens.SiPass.Utility.CredentialChangeTool.Interfaces;

namespace Siemens.SiPass.Utility.CredentialChangeTool.Common.Model
{
    /// <summary>
    /// The special characters are safe in a URI's user part and on a command line.
    /// </summary>
    public class CredentialValidation : IValidation
    {
        /// <summary>
        /// Must stay at least the number of character classes, or some class would never get its
        /// guaranteed character.
        /// </summary>
        private const int PasswordLength = 16;
        private static readonly string[] CharacterClasses =
        {
            "ABCDEFGHIJKLMNOPQRSTUVWXYZ",
            "abcdefghijklmnopqrstuvwxyz",
            "0123456789",
            "-_.!*~"
        };

        public string GenerateRandomPassword()
        {
            var allCharacters = string.Concat(CharacterClasses);
            var password = new char[PasswordLength];
            using (var random = new RNGCryptoServiceProvider())
            {
                // One character of each class first, the rest from all of them, then shuffled.
                for (int i = 0; i < PasswordLength; i++)
                {
                    var characters = i < CharacterClasses.Length ? CharacterClasses[i] : allCharacters;
                    password[i] = characters[NextIndex(random, characters.Length)];
                }
                for (int i = PasswordLength - 1; i > 0; i--)
                {
                    // j runs from 0 to i inclusive, so a character may stay where it is; for i =
                    // 15, j is anything from 0 to 15.
                    var j = NextIndex(random, i + 1);
                    var swap = password[i];
                    password[i] = password[j];
                    password[j] = swap;
                }
            }
            return new string(password);
        }

        private static int NextIndex(RNGCryptoServiceProvider random, int count)
        {
            var bytes = new byte[4];
            random.GetBytes(bytes);
            // Takes a random 32-bit value modulo count, which gives an index from 0 to count - 1;
            // count must be positive.
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)count);
        }
    }
}
