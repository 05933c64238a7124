// Stand-in for the CyveTor client's servers (Oblatix.CyveTor.Common.Servers.*): the servers kept in
// the local database's Server table, their cache, and the web client that fetches a server's
// tag-combination list over HTTP: GET {Url}/TagCombinationList, answered with JSON
// {"TagCombinations": ["Client A, Project X", ...]}; the cache timestamp is sent as the ETag to
// match (If-None-Match), and a server with nothing new (304) gives no response. Also the encryptor of
// stored passwords.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Oblatix.CyveTor.Common.DataAccess;
using Oblatix.CyveTor.Common.Servers.Repositories;
using Oblatix.CyveTor.Common.Servers.Resources;
using Oblatix.CyveTor.Common.Servers.Web;

namespace Oblatix.CyveTor.Common.Servers
{
    public enum ApproveServerTagsType
    {
        None,
        Approve
    }

    public class Server
    {
        public int ServerId { get; set; }
        public string Url { get; set; }
        public bool SyncTagsFromServer { get; set; }
        public ApproveServerTagsType ApproveServerTagsType { get; set; }
    }

    public class ServerCache
    {
        private readonly IServerRepository _serverRepository;

        public ServerCache(IServerRepository serverRepository)
        {
            _serverRepository = serverRepository;
        }

        public IEnumerable<Server> GetAll()
        {
            return _serverRepository.GetAll();
        }
    }

    public interface IWebClientService
    {
        ServerResponse<TagCombinationListResource> GetTagCombinationList(Server server, string cacheTimestamp);
    }

    public class WebClientService : IWebClientService
    {
        public ServerResponse<TagCombinationListResource> GetTagCombinationList(Server server, string cacheTimestamp)
        {
            var request = (HttpWebRequest)WebRequest.Create(server.Url.TrimEnd('/') + "/TagCombinationList");
            if (cacheTimestamp != null)
            {
                request.Headers[HttpRequestHeader.IfNoneMatch] = cacheTimestamp;
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return new ServerResponse<TagCombinationListResource>(
                        JsonConvert.DeserializeObject<TagCombinationListResource>(reader.ReadToEnd()), response.Headers);
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.NotModified)
            {
                return null;
            }
        }
    }
}

namespace Oblatix.CyveTor.Common.Servers.Repositories
{
    public interface IPasswordEncryptor
    {
        string Encrypt(string plainText);
        string Decrypt(string encryptedText);
        string DecryptOrNull(string encryptedText);
    }

    /// <summary>Encrypts stored passwords with AES under a key of this user, as Base64 of the IV and the cipher text.</summary>
    public class PasswordEncryptor : IPasswordEncryptor
    {
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("CyveTor/" + Environment.UserName));

        public string Encrypt(string plainText)
        {
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(Key, aes.IV))
            {
                var plain = Encoding.UTF8.GetBytes(plainText);
                return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
        }

        public string Decrypt(string encryptedText)
        {
            var data = Convert.FromBase64String(encryptedText);
            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(Key, data.Take(16).ToArray()))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }

        /// <summary>The password, or null when the text is not one that this user encrypted.</summary>
        public string DecryptOrNull(string encryptedText)
        {
            try
            {
                return Decrypt(encryptedText);
            }
            catch (FormatException)
            {
                return null;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }

    public interface IServerRepository
    {
        IEnumerable<Server> GetAll();
    }

    public class ServerRepository : IServerRepository
    {
        private readonly LocalDatabase _database;

        public ServerRepository(LocalDatabase database)
        {
            _database = database;
        }

        public IEnumerable<Server> GetAll()
        {
            return _database.Query("select ServerId, Url, SyncTagsFromServer, ApproveServerTagsType from Server order by ServerId").Select(r => new Server
            {
                ServerId = Convert.ToInt32(r[0]),
                Url = (string)r[1],
                SyncTagsFromServer = Convert.ToInt32(r[2]) != 0,
                ApproveServerTagsType = (ApproveServerTagsType)Convert.ToInt32(r[3])
            }).ToList();
        }
    }

    /// <summary>Published when servers were added, changed or removed.</summary>
    public class ServerUpdateCommitedEvent
    {
    }
}

namespace Oblatix.CyveTor.Common.Messaging.Messages
{
    /// <summary>Sent when another process of the client changed the servers.</summary>
    public class ServerUpdateCommitedMessage
    {
    }
}

namespace Oblatix.CyveTor.Common.Servers.Resources
{
    public class TagCombinationListResource
    {
        public string[] TagCombinations { get; set; }
    }
}

namespace Oblatix.CyveTor.Common.Servers.Web
{
    public class ServerResponse<T>
    {
        public ServerResponse(T resource, WebHeaderCollection headers)
        {
            Resource = resource;
            Headers = headers;
        }

        public T Resource { get; private set; }
        public WebHeaderCollection Headers { get; private set; }
    }
}
