// Stand-in for the MongoDB server, which cannot be had on these machines. It serves the project's
// own MongoDB driver calls and no more: TLS on 127.0.0.1:27017, OP_QUERY and OP_MSG (with document
// sequences), hello/isMaster, SCRAM-SHA-256 with real proof checks, updateUser, find with an
// equality filter, update with $set, ping and endSessions. Every other command is refused, as is
// any command but the handshake before authentication. Users and documents come from a seed JSON
// file and live in memory only.
// Usage: mono MongoDbServer.exe <seed.json> <certificate.pfx> <pfx password>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoDbServer
{
    internal class ScramUser
    {
        public byte[] Salt;
        public byte[] StoredKey;
        public byte[] ServerKey;
        /// <summary>
        /// Every user is hashed with 4096 PBKDF2 iterations here. A real MongoDB server takes the
        /// count from its scramSHA256IterationCount setting, which defaults to 15000.
        /// </summary>
        public const int Iterations = 4096;

        public void SetPassword(string password)
        {
            Salt = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(Salt);
            var saltedPassword = Pbkdf2(password, Salt);
            StoredKey = SHA256.Create().ComputeHash(Hmac(saltedPassword, "Client Key"));
            ServerKey = Hmac(saltedPassword, "Server Key");
        }

        public static byte[] Hmac(byte[] key, string text)
        {
            using (var hmac = new HMACSHA256(key)) return hmac.ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        private static byte[] Pbkdf2(string password, byte[] salt)
        {
            using (var derive = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256))
                return derive.GetBytes(32);
        }
    }

    internal static class Program
    {
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, ScramUser> Users = new Dictionary<string, ScramUser>();
        /// <summary>
        /// Documents and users live only in this process and are lost when it exits, unlike a real
        /// server, which keeps them in storage.
        /// </summary>
        private static readonly Dictionary<string, List<BsonDocument>> Collections = new Dictionary<string, List<BsonDocument>>();
        private static X509Certificate2 _certificate;
        private static int _connections;

        private static void Main(string[] args)
        {
            var seed = BsonDocument.Parse(File.ReadAllText(args[0]));
            foreach (var user in seed["users"].AsBsonArray.Select(u => u.AsBsonDocument))
            {
                var scramUser = new ScramUser();
                scramUser.SetPassword(user["pwd"].AsString);
                Users[user["db"].AsString + "." + user["user"].AsString] = scramUser;
            }
            foreach (var database in seed["databases"].AsBsonDocument)
                foreach (var collection in database.Value.AsBsonDocument)
                    Collections[database.Name + "." + collection.Name] = collection.Value.AsBsonArray
                        .Select(d => d.AsBsonDocument.Contains("_id") ? d.AsBsonDocument : new BsonDocument("_id", ObjectId.GenerateNewId()).AddRange(d.AsBsonDocument)).ToList();
            _certificate = new X509Certificate2(args[1], args[2]);

            var listener = new TcpListener(IPAddress.Loopback, 27017);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:27017");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            var connection = new Connection { Id = Interlocked.Increment(ref _connections) };
            try
            {
                using (client)
                using (var stream = new SslStream(client.GetStream()))
                {
                    stream.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                    while (true)
                    {
                        var header = ReadExactly(stream, 16);
                        if (header == null) return;
                        var length = BitConverter.ToInt32(header, 0);
                        var requestId = BitConverter.ToInt32(header, 4);
                        var opCode = BitConverter.ToInt32(header, 12);
                        var body = ReadExactly(stream, length - 16);
                        if (opCode == 2013)
                            WriteMessage(stream, requestId, 2013, OpMsgReply(connection.Run(ParseOpMsg(body))));
                        else if (opCode == 2004)
                            WriteMessage(stream, requestId, 1, OpReply(connection.Run(ParseOpQuery(body))));
                        else
                            throw new InvalidDataException("unsupported opcode " + opCode);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is AuthenticationException || ex is InvalidDataException)
            {
                Console.WriteLine("connection {0} closed: {1}", connection.Id, ex.Message);
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    if (read == 0) return null;
                    throw new IOException("short read");
                }
                read += n;
            }
            return buffer;
        }

        private static BsonDocument ParseOpMsg(byte[] body)
        {
            var flags = BitConverter.ToUInt32(body, 0);
            var end = body.Length - ((flags & 1) != 0 ? 4 : 0);
            BsonDocument command = null;
            var sequences = new BsonDocument();
            for (int position = 4; position < end;)
            {
                var kind = body[position++];
                var size = BitConverter.ToInt32(body, position);
                if (kind == 0)
                {
                    command = ReadDocument(body, position, size);
                }
                else
                {
                    var nameEnd = Array.IndexOf(body, (byte)0, position + 4);
                    var identifier = Encoding.UTF8.GetString(body, position + 4, nameEnd - position - 4);
                    var documents = new BsonArray();
                    for (int at = nameEnd + 1; at < position + size; at += BitConverter.ToInt32(body, at))
                        documents.Add(ReadDocument(body, at, BitConverter.ToInt32(body, at)));
                    sequences[identifier] = documents;
                }
                position += size;
            }
            return command.AddRange(sequences);
        }

        private static BsonDocument ParseOpQuery(byte[] body)
        {
            var nameEnd = Array.IndexOf(body, (byte)0, 4);
            var fullCollectionName = Encoding.UTF8.GetString(body, 4, nameEnd - 4);
            var at = nameEnd + 1 + 8;
            var query = ReadDocument(body, at, BitConverter.ToInt32(body, at));
            if (query.Contains("$query")) query = query["$query"].AsBsonDocument;
            query["$db"] = fullCollectionName.Substring(0, fullCollectionName.IndexOf('.'));
            return query;
        }

        private static BsonDocument ReadDocument(byte[] buffer, int offset, int size)
        {
            using (var reader = new BsonBinaryReader(new MemoryStream(buffer, offset, size)))
                return BsonSerializer.Deserialize<BsonDocument>(reader);
        }

        private static byte[] OpMsgReply(BsonDocument reply)
        {
            var document = reply.ToBson();
            var payload = new byte[5 + document.Length];
            payload[4] = 0;
            Buffer.BlockCopy(document, 0, payload, 5, document.Length);
            return payload;
        }

        private static byte[] OpReply(BsonDocument reply)
        {
            var document = reply.ToBson();
            var payload = new byte[20 + document.Length];
            BitConverter.GetBytes(1).CopyTo(payload, 16);
            Buffer.BlockCopy(document, 0, payload, 20, document.Length);
            return payload;
        }

        private static void WriteMessage(Stream stream, int responseTo, int opCode, byte[] payload)
        {
            var message = new byte[16 + payload.Length];
            BitConverter.GetBytes(message.Length).CopyTo(message, 0);
            BitConverter.GetBytes(responseTo + 1000000).CopyTo(message, 4);
            BitConverter.GetBytes(responseTo).CopyTo(message, 8);
            BitConverter.GetBytes(opCode).CopyTo(message, 12);
            Buffer.BlockCopy(payload, 0, message, 16, payload.Length);
            stream.Write(message, 0, message.Length);
            stream.Flush();
        }

        private class Connection
        {
            public int Id;
            private string _authenticatedUser;
            private string _scramUser;
            private string _clientFirstBare;
            private string _serverFirst;
            private string _nonce;

            public BsonDocument Run(BsonDocument command)
            {
                var name = command.GetElement(0).Name;
                var database = command["$db"].AsString;
                Console.WriteLine("connection {0}: {1} on {2}", Id, name, database);
                try
                {
                    switch (name)
                    {
                        case "hello":
                        case "isMaster":
                        case "ismaster":
                            return Hello(command);
                        case "saslStart":
                            return SaslStart(command, database);
                        case "saslContinue":
                            return SaslContinue(command);
                    }
                    if (_authenticatedUser == null)
                        return Error(13, "Unauthorized", "command " + name + " requires authentication");
                    lock (Lock)
                    {
                        switch (name)
                        {
                            case "ping":
                            case "endSessions":
                                return Ok();
                            case "updateUser":
                                return UpdateUser(command, database);
                            case "find":
                                return Find(command, database);
                            case "update":
                                return Update(command, database);
                        }
                    }
                    return Error(59, "CommandNotFound", "no such command: '" + name + "'");
                }
                catch (Exception ex) when (!(ex is IOException))
                {
                    // Any other failure, such as a missing field or a wrong BSON type, comes back
                    // as code 2 BadValue with the exception text. A real server answers with a
                    // code specific to the error.
                    return Error(2, "BadValue", ex.Message);
                }
            }

            private BsonDocument Hello(BsonDocument command)
            {
                // A speculativeAuthenticate field in the handshake is ignored here, so the driver
                // must authenticate with a separate saslStart. A real server answers that field
                // inside the hello reply.
                var reply = new BsonDocument
                {
                    { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                    { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                    { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", Id },
                    { "minWireVersion", 0 }, { "maxWireVersion", 17 }, { "readOnly", false }
                };
                if (command.Contains("saslSupportedMechs"))
                    reply["saslSupportedMechs"] = new BsonArray { "SCRAM-SHA-256" };
                return reply.Add("ok", 1.0);
            }

            private BsonDocument SaslStart(BsonDocument command, string database)
            {
                if (command["mechanism"].AsString != "SCRAM-SHA-256")
                    return Error(2, "BadValue", "Unsupported mechanism " + command["mechanism"].AsString);
                var clientFirst = Encoding.UTF8.GetString(command["payload"].AsByteArray);
                if (!clientFirst.StartsWith("n,,"))
                    return Error(2, "BadValue", "channel binding is not supported");
                _clientFirstBare = clientFirst.Substring(3);
                var attributes = ParseAttributes(_clientFirstBare);
                _scramUser = database + "." + attributes["n"].Replace("=2C", ",").Replace("=3D", "=");
                ScramUser user;
                lock (Lock)
                {
                    if (!Users.TryGetValue(_scramUser, out user))
                        return AuthenticationFailed();
                }
                var serverNonce = new byte[24];
                using (var random = RandomNumberGenerator.Create()) random.GetBytes(serverNonce);
                _nonce = attributes["r"] + Convert.ToBase64String(serverNonce);
                _serverFirst = "r=" + _nonce + ",s=" + Convert.ToBase64String(user.Salt) + ",i=" + ScramUser.Iterations;
                return new BsonDocument { { "conversationId", 1 }, { "done", false }, { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(_serverFirst)) }, { "ok", 1.0 } };
            }

            private BsonDocument SaslContinue(BsonDocument command)
            {
                if (_serverFirst == null)
                    return AuthenticationFailed();
                var clientFinal = Encoding.UTF8.GetString(command["payload"].AsByteArray);
                var proofAt = clientFinal.LastIndexOf(",p=", StringComparison.Ordinal);
                var attributes = ParseAttributes(clientFinal);
                if (proofAt < 0 || attributes["c"] != "biws" || attributes["r"] != _nonce)
                    return AuthenticationFailed();
                var authMessage = _clientFirstBare + "," + _serverFirst + "," + clientFinal.Substring(0, proofAt);
                _serverFirst = null;
                ScramUser user;
                lock (Lock) user = Users[_scramUser];
                var clientSignature = ScramUser.Hmac(user.StoredKey, authMessage);
                var proof = Convert.FromBase64String(attributes["p"]);
                if (proof.Length != clientSignature.Length)
                    return AuthenticationFailed();
                var clientKey = proof.Select((b, i) => (byte)(b ^ clientSignature[i])).ToArray();
                if (!SHA256.Create().ComputeHash(clientKey).SequenceEqual(user.StoredKey))
                    return AuthenticationFailed();
                _authenticatedUser = _scramUser;
                var serverFinal = "v=" + Convert.ToBase64String(ScramUser.Hmac(user.ServerKey, authMessage));
                return new BsonDocument { { "conversationId", 1 }, { "done", true }, { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(serverFinal)) }, { "ok", 1.0 } };
            }

            private static Dictionary<string, string> ParseAttributes(string message)
            {
                return message.Split(',').Where(a => a.Length > 1 && a[1] == '=').ToDictionary(a => a.Substring(0, 1), a => a.Substring(2));
            }

            /// <summary>
            /// Any authenticated user may change any user of the command's database, and only pwd
            /// is applied. A real server checks the caller's privileges and also accepts fields
            /// such as roles.
            /// </summary>
            private static BsonDocument UpdateUser(BsonDocument command, string database)
            {
                ScramUser user;
                if (!Users.TryGetValue(database + "." + command["updateUser"].AsString, out user))
                    return Error(11, "UserNotFound", "Could not find user \"" + command["updateUser"].AsString + "\" for db \"" + database + "\"");
                user.SetPassword(command["pwd"].AsString);
                return Ok();
            }

            private static BsonDocument Find(BsonDocument command, string database)
            {
                var ns = database + "." + command["find"].AsString;
                var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                // Only filter and limit are honoured. Projection, sort, skip and batch size are
                // ignored, and every match comes back in the first batch with cursor id 0, whereas
                // a real server applies them and may return an open cursor.
                var found = Documents(ns).Where(d => Matches(d, filter));
                if (command.Contains("limit") && command["limit"].ToInt32() > 0)
                    found = found.Take(command["limit"].ToInt32());
                var cursor = new BsonDocument { { "firstBatch", new BsonArray(found.Select(d => d.DeepClone())) }, { "id", 0L }, { "ns", ns } };
                return new BsonDocument { { "cursor", cursor }, { "ok", 1.0 } };
            }

            private static BsonDocument Update(BsonDocument command, string database)
            {
                var documents = Documents(database + "." + command["update"].AsString);
                int matched = 0, modified = 0;
                foreach (var update in command["updates"].AsBsonArray.Select(u => u.AsBsonDocument))
                {
                    // Only a $set modifier is accepted; anything else fails as BadValue through
                    // Run. upsert is ignored. A real server also accepts other operators,
                    // replacement documents and upserts.
                    var set = update["u"].AsBsonDocument["$set"].AsBsonDocument;
                    var targets = documents.Where(d => Matches(d, update["q"].AsBsonDocument)).ToList();
                    if (!update.GetValue("multi", false).ToBoolean())
                        targets = targets.Take(1).ToList();
                    foreach (var document in targets)
                    {
                        matched++;
                        if (set.Any(e => !document.Contains(e.Name) || document[e.Name] != e.Value))
                            modified++;
                        foreach (var element in set)
                            document[element.Name] = element.Value;
                    }
                }
                return new BsonDocument { { "n", matched }, { "nModified", modified }, { "ok", 1.0 } };
            }

            private static List<BsonDocument> Documents(string ns)
            {
                List<BsonDocument> documents;
                if (!Collections.TryGetValue(ns, out documents))
                    Collections[ns] = documents = new List<BsonDocument>();
                return documents;
            }

            private static bool Matches(BsonDocument document, BsonDocument filter)
            {
                // Matching is plain equality on top-level fields. A query operator such as {$gt:
                // 1} is compared as a literal subdocument, and a dotted path never matches, unlike
                // on a real server.
                return filter.All(e => document.Contains(e.Name) && document[e.Name] == e.Value);
            }

            private static BsonDocument Ok()
            {
                return new BsonDocument("ok", 1.0);
            }

            private static BsonDocument AuthenticationFailed()
            {
                return Error(18, "AuthenticationFailed", "Authentication failed.");
            }

            private static BsonDocument Error(int code, string codeName, string message)
            {
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };
            }
        }
    }
}
