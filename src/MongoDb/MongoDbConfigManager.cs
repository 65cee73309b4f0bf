using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Siemens.SiPass.Utility.CredentialChangeTool.MongoDb
{
    /// <summary>
    /// To manage the MongoDB Config file.
    /// </summary>
    internal class MongoDbConfigManager
    {
        /// <summary>
        /// To Set type 'net' and Property 'bindIp' to 127.0.0.1 in MongoDB Config file
        /// </summary>
        /// <param name="lines">lines read from MongoDB Config file</param>
        /// <returns> returns lines as a list</returns>
        internal static IEnumerable<string> SetBindIpToLocalhost(List<string> lines)
        {
            // The net block check must run first, because CreateBindIpWithLocalhost looks up the
            // net line and inserts its new line relative to it.
            if (IsNetBlockMissing(lines))
                return AddNetBlockWithBindIp(lines);

            // Only a line whose text after leading whitespace begins with "bindIp:" counts as an
            // existing setting.
            if (!DoesBindWithIpExist(lines))
                return CreateBindIpWithLocalhost(lines);

            return ChangeBindIpToLocalhost(lines);
        }

        /// <summary>
        /// To set the type 'authorization' to 'disabled' in MongoDB Config file
        /// </summary>
        /// <param name="lines">lines read from MongoDB Config file</param>
        /// <returns>returns lines as list</returns>
        internal static IEnumerable<string> ChangeAuthorizationDisabled(List<string> lines)
        {
            // When there is no security block, a new one is added with authorization disabled and
            // the rest of the file is left unchanged.
            if (IsSecurityBlockMissing(lines))
                return AddSecurityBlockWithoutAuthorization(lines);

            // A block without the key first gets one, placed as when enforcing. The first line
            // whose text after leading whitespace begins with "authorization:" is rewritten.
            if (!DoesAuthorizationExist(lines))
                CreateAuthorizationEnabled(lines);
            var authorizationLine = lines.First(l => l.TrimStart().StartsWith("authorization:"));
            var authorizationLineIndex = lines.IndexOf(authorizationLine);
            // Everything after the first colon is dropped, including any trailing comment. For
            // example, "  authorization: enabled # x" becomes "  authorization: disabled".
            var newAuthorizationLine = $"{authorizationLine.Substring(0, authorizationLine.IndexOf(':') + 1)} disabled";

            lines[authorizationLineIndex] = newAuthorizationLine;
            return lines;
        }

        /// <summary>
        /// To Set 'authorization' to be Enabled in MongoDB Config file
        /// </summary>
        /// <param name="lines">lines read from MongoDB Config file</param>
        /// <returns> returns lines as list</returns>
        internal static IEnumerable<string> ChangeAuthorizationEnabled(List<string> lines)
        {
            // The first line whose text after leading whitespace begins with "authorization:" is
            // rewritten in the same way as when disabling, but with " enabled" after the colon.
            var authorizationLine = lines.First(l => l.TrimStart().StartsWith("authorization:"));
            var authorizationLineIndex = lines.IndexOf(authorizationLine);
            var newAuthorizationLine = $"{authorizationLine.Substring(0, authorizationLine.IndexOf(':') + 1)} enabled";

            lines[authorizationLineIndex] = newAuthorizationLine;
            return lines;
        }

        /// <summary>
        /// To Enable 'authorization' of MongoDB server instance in MongoDB Config file.
        /// </summary>
        /// <param name="lines">lines read from MongoDB Config file</param>
        /// <returns>returns lines as list</returns>
        internal static IEnumerable<string> EnforceAuthentication(List<string> lines)
        {
            // The order of these checks matters. A missing block gets a whole new block, a block
            // without the key gets a new child line, and only an existing key is edited in place.
            if(IsSecurityBlockMissing(lines))
                return AddSecurityBlockWithAuthorization(lines);

            if(!DoesAuthorizationExist(lines))
                return CreateAuthorizationEnabled(lines);

            return ChangeAuthorizationEnabled(lines);
        }

        /// <summary>
        /// To Create 'bindIp' under the 'net' type in MongoDB config file.
        /// </summary>
        /// <param name="lines">lines read from MongoDB Config file</param>
        /// <returns>returns lines as a list</returns>
        private static IEnumerable<string> CreateBindIpWithLocalhost(List<string> lines)
        {
            // This takes the first line that is "net:" after trimming, which the caller ensures
            // exists.
            int netLineIndex = lines.FindIndex(line => line.Trim().Equals(@"net:"));

            if (netLineIndex + 1 < lines.Count)
            {
                // This matches a run of spaces directly before a word character, so the new key
                // copies the indentation of the line after the header. For example, "    port:
                // 27017" yields four spaces.
                var spaces = @" +(?=\w)";
                var nextLineAfterNet = lines[netLineIndex + 1];
                
                if (Regex.IsMatch(nextLineAfterNet, spaces))
                {
                    var indentationSpaces = Regex.Match(nextLineAfterNet, spaces).Value;

                    // Inserting right after the header makes bindIp the first child of the block.
                    lines.Insert(netLineIndex + 1, $"{indentationSpaces}bindIp: 127.0.0.1");
                   
                    return lines;
                }
            }
            // When the next line is missing, blank or unindented, the code falls back to an
            // indentation of two spaces.
            lines.Insert(netLineIndex + 1, $"  bindIp: 127.0.0.1");

            return lines;
        }

        /// <summary>
        /// To create 'authorization' enabled under the 'security' type in MongoDB Config file
        /// </summary>
        /// <param name="lines">lines read from MongoDB Config file</param>
        /// <returns>returns lines as list</returns>
        private static IEnumerable<string> CreateAuthorizationEnabled(List<string> lines)
        {
            // This takes the first line that is "security:" after trimming, and is reached only
            // when a security line exists.
            int securityLineIndex = lines.FindIndex(line => line.Trim().Equals(@"security:"));

            if (securityLineIndex + 1 < lines.Count)
            {
                var spaces = @" +(?=\w)";
                var nextLineAfterSecurity = lines[securityLineIndex + 1];

                if (Regex.IsMatch(nextLineAfterSecurity, spaces))
                {
                    var indentationSpaces = Regex.Match(nextLineAfterSecurity, spaces).Value;
                    // The new key reuses the child indentation of the next line, following the
                    // same rule as for bindIp.
                    lines.Insert(securityLineIndex + 1, $"{indentationSpaces}authorization: enabled");

                    return lines;
                }
            }
            lines.Insert(securityLineIndex + 1, $"  authorization: enabled");

            return lines;
        }

        /// <summary>
        /// To Change 'bindIp' to 127.0.0.1 in MongoDB Config file.
        /// </summary>
        /// <param name="lines">lines read from MongoDB Config file</param>
        /// <returns>returns lines as list</returns>
        private static IEnumerable<string> ChangeBindIpToLocalhost(List<string> lines)
        {
            var bindIpLine = lines.First(l => l.TrimStart().StartsWith("bindIp:"));
            var bindIpLineIndex = lines.IndexOf(bindIpLine);

            var newBindIp = $"{bindIpLine.Substring(0, bindIpLine.IndexOf(':') + 1)} 127.0.0.1";

            lines[bindIpLineIndex] = newBindIp;
            return lines;
        }

        /// <summary>
        /// To validate whether the 'bindIp' exists in MongoDB Config file.
        /// </summary>
        /// <param name="lines">lines read from MongoDB Config file</param>
        /// <returns>passes true, if 'bindIp' exists, otherwise false</returns>
        private static bool DoesBindWithIpExist(IEnumerable<string> lines) =>
            lines.Any(line => line.TrimStart().StartsWith("bindIp:"));

        /// <summary>
        /// To validate whether the 'authorization' exists in MongoDB Config file.
        /// </summary>
        /// <param name="lines">lines read from MongoDB Config file</param>
        /// <returns>passes true, if 'authorization' exists, otherwise false</returns>
        private static bool DoesAuthorizationExist(IEnumerable<string> lines) =>
            lines.Any(line => line.TrimStart().StartsWith("authorization:"));

        /// <summary>
        /// To Add 'net' type and 'bindIp' type to MongoDB Config file
        /// </summary>
        /// <param name="lines">lines read from MongoDB Config file</param>
        /// <returns>returns lines as list</returns>
        private static IEnumerable<string> AddNetBlockWithBindIp(IEnumerable<string> lines)
        {
            // Append returns a new sequence and does not change the list. The blank line separates
            // the added block from the previous content.
            lines = lines.Append(string.Empty);
            lines = lines.Append("net:");
            return lines.Append("  bindIp: 127.0.0.1");
        }

        /// <summary>
        /// To Add 'security' type and 'authorization' type to MongoDB config file
        /// </summary>
        /// <param name="lines">lines read from MongoDB Config file</param>
        /// <returns>returns lines as list</returns>
        private static IEnumerable<string> AddSecurityBlockWithAuthorization(IEnumerable<string> lines)
        {
            // The added lines go at the end of the file, so the new block becomes a top-level
            // section after everything else.
            lines = lines.Append(string.Empty);
            lines = lines.Append("security:");
            return lines.Append("  authorization: enabled");
        }

        /// <summary>
        /// To Add 'security' and 'authorization' disabled to MongoDB Config file
        /// </summary>
        /// <param name="lines">lines</param>
        /// <returns>returns lines as list</returns>
        private static IEnumerable<string> AddSecurityBlockWithoutAuthorization(IEnumerable<string> lines) =>
            lines.Append(string.Empty).Append("security:").Append("  authorization: disabled");

        /// <summary>
        /// To Validate whether 'net' type is missing in MongoDB Config file.
        /// </summary>
        /// <param name="lines">lines read from MongoDB Config file</param>
        /// <returns>passes true, if 'net' is missing, otherwise false</returns>
        private static bool IsNetBlockMissing(List<string> lines) => lines.All(l => !l.Trim().Equals("net:"));

        /// <summary>
        /// To Validate whether 'security' type is missing in MongoDB Config file.
        /// </summary>
        /// <param name="lines">lines read from MongoDB Config file</param>
        /// <returns>passes true, if 'security' is missing, otherwise false</returns>
        private static bool IsSecurityBlockMissing(List<string> lines) => lines.All(l => !l.Trim().Equals("security:"));
    }
}
