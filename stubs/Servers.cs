// Stand-in for the CyveTor client's servers (Oblatix.CyveTor.Common.Servers.*): the servers kept in
// the local database's Server table, their cache, and the web client that fetches a server's
// tag-combination list over HTTP: GET {Url}/TagCombinationList, answered with JSON
// {"TagCombinations": ["Client A, Project X", ...]}; the cache timestamp is sent as the ETag to
// match (If-None-Match), and a server with nothing new (304) gives no response.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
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
