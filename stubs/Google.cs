// Stand-ins for Google, which can't be reached here. Google.Apis.Calendar.v3 (not served) is replaced by the few
// members that the Google Calendar plug-in calls, answering from the data file GoogleCalendar.json in the folder named
// by CYVETOR_SERVICE_DATA (see README); it asks the plug-in's credential for an access token first, as Google would
// need one. GoogleSignInService stands in for Google's sign-in service on loopback, and Browse for the browser
// that visits its consent page.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : IDisposable
    {
        private readonly ICredential _credential;

        public CalendarService(BaseClientService.Initializer initializer)
        {
            _credential = (ICredential)initializer.HttpClientInitializer;
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
        }

        public CalendarListResource CalendarList { get; private set; }

        public EventsResource Events { get; private set; }

        /// <summary>The calendars of the data file, once the credential gives an access token (refreshed through the token
        /// endpoint when it has expired).</summary>
        internal async Task<List<CalendarData>> ReadCalendarsAsync()
        {
            await _credential.GetAccessTokenForRequestAsync(null, CancellationToken.None);
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, DateTimeZoneHandling = DateTimeZoneHandling.Local };
            var file = Oblatix.CyveTor.Client.ServiceData.GetFile("GoogleCalendar.json", "Google Calendar");
            return JsonConvert.DeserializeObject<CalendarFile>(File.ReadAllText(file), settings).Items;
        }

        /// <summary>
        /// Does nothing here, whereas the library's service disposes the HTTP client it holds.
        /// </summary>
        public void Dispose()
        {
        }

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        internal class CalendarFile
        {
            public List<CalendarData> Items { get; set; }
        }

        /// <summary>A calendar of the data file with its events.</summary>
        internal class CalendarData : CalendarListEntry
        {
            public List<Event> Events { get; set; }
        }
    }

    public class CalendarListResource
    {
        private readonly CalendarService _service;

        public CalendarListResource(CalendarService service)
        {
            _service = service;
        }

        public ListRequest List()
        {
            return new ListRequest(_service);
        }

        public class ListRequest
        {
            private readonly CalendarService _service;

            public ListRequest(CalendarService service)
            {
                _service = service;
            }

            public async Task<CalendarList> ExecuteAsync()
            {
                // Every calendar comes in one answer with no next-page token, whereas Google's
                // calendar list is paged.
                return new CalendarList { Items = (await _service.ReadCalendarsAsync()).ToList<CalendarListEntry>() };
            }
        }
    }

    public class EventsResource
    {
        private readonly CalendarService _service;

        public EventsResource(CalendarService service)
        {
            _service = service;
        }

        public ListRequest List(string calendarId)
        {
            return new ListRequest(_service, calendarId);
        }

        public class ListRequest
        {
            private readonly CalendarService _service;
            private readonly string _calendarId;

            public ListRequest(CalendarService service, string calendarId)
            {
                _service = service;
                _calendarId = calendarId;
            }

            /// <summary>Events that end after this time.</summary>
            public DateTime? TimeMin { get; set; }

            /// <summary>Events that start before this time.</summary>
            public DateTime? TimeMax { get; set; }

            /// <summary>Whether a recurring event comes as its single occurrences.</summary>
            public bool? SingleEvents { get; set; }

            /// <summary>The page to give, as the previous page's NextPageToken named it; none for the first.</summary>
            public string PageToken { get; set; }

            /// <summary>A page of the calendar's events in the range (at most 250, Google's default page size) with the token of
            /// the next page when more follow; Not Found for a calendar that the account doesn't have.</summary>
            public async Task<Events> ExecuteAsync()
            {
                const int pageSize = 250;
                var calendar = (await _service.ReadCalendarsAsync()).FirstOrDefault(c => c.Id == _calendarId);
                if (calendar == null)
                {
                    throw new GoogleApiException("calendar", "Not Found: no calendar " + _calendarId) { HttpStatusCode = HttpStatusCode.NotFound };
                }
                var events = (calendar.Events ?? new List<Event>()).SelectMany(e => SingleEvents == true && e.Recurrence != null ? Occurrences(e) : new[] { e });
                var inRange = events.Where(e => Time(e.End) > (TimeMin ?? DateTime.MinValue) && Time(e.Start) < (TimeMax ?? DateTime.MaxValue)).ToList();
                var first = PageToken == null ? 0 : int.Parse(PageToken, CultureInfo.InvariantCulture);
                return new Events
                {
                    Items = inRange.Skip(first).Take(pageSize).ToList(),
                    NextPageToken = first + pageSize < inRange.Count ? (first + pageSize).ToString(CultureInfo.InvariantCulture) : null
                };
            }

            private static DateTime Time(EventDateTime time)
            {
                return time.DateTime ?? DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            /// <summary>The occurrences of an event that recurs by the rule RRULE:FREQ=DAILY|WEEKLY|MONTHLY|YEARLY[;INTERVAL=n][;COUNT=n][;UNTIL=date]
            /// until the end of the range.</summary>
            private IEnumerable<Event> Occurrences(Event recurring)
            {
                // Only FREQ with INTERVAL, COUNT and UNTIL is honoured here; other rule parts such
                // as BYDAY, and EXDATE entries, are ignored, whereas Google's expansion applies
                // them.
                var rule = recurring.Recurrence.Single(r => r.StartsWith("RRULE:", StringComparison.Ordinal)).Substring(6).Split(';')
                    .Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
                var interval = rule.ContainsKey("INTERVAL") ? int.Parse(rule["INTERVAL"], CultureInfo.InvariantCulture) : 1;
                var count = rule.ContainsKey("COUNT") ? int.Parse(rule["COUNT"], CultureInfo.InvariantCulture) : int.MaxValue;
                var until = rule.ContainsKey("UNTIL") ? DateTime.ParseExact(rule["UNTIL"].Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture).AddDays(1) : DateTime.MaxValue;
                var first = Time(recurring.Start);
                for (var i = 0; i < count; i++)
                {
                    var start = rule["FREQ"] == "YEARLY" ? first.AddYears(i * interval) : rule["FREQ"] == "MONTHLY" ? first.AddMonths(i * interval)
                        : first.AddDays(i * interval * (rule["FREQ"] == "WEEKLY" ? 7 : 1));
                    if (start >= until || start >= (TimeMax ?? until))
                    {
                        yield break;
                    }
                    var shift = start - first;
                    yield return new Event
                    {
                        Id = recurring.Id + "_" + start.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                        Summary = recurring.Summary,
                        Description = recurring.Description,
                        Location = recurring.Location,
                        Start = Shift(recurring.Start, shift),
                        End = Shift(recurring.End, shift)
                    };
                }
            }

            private static EventDateTime Shift(EventDateTime time, TimeSpan shift)
            {
                return new EventDateTime
                {
                    DateTime = time.DateTime + shift,
                    Date = time.Date == null ? null : Time(time).Add(shift).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                };
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        public string Id { get; set; }
        public string Summary { get; set; }

        /// <summary>The calendar's colour as #rrggbb.</summary>
        public string BackgroundColor { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; }

        /// <summary>The token that asks for the next page; none on the last page.</summary>
        public string NextPageToken { get; set; }
    }

    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }

        /// <summary>The rules of a recurring event, as RRULE:FREQ=WEEKLY;COUNT=4.</summary>
        public IList<string> Recurrence { get; set; }
    }

    /// <summary>A time (local), or the date (yyyy-MM-dd) of an all-day event.</summary>
    public class EventDateTime
    {
        public DateTime? DateTime { get; set; }
        public string Date { get; set; }
    }
}

namespace Oblatix.CyveTor.Client
{
    /// <summary>
    /// Google's sign-in service on loopback for one registered client: its consent page, where the user always allows the
    /// client's request and is sent back to the client's redirect address with a code, and its token endpoint, which gives
    /// the registered client an access token for a code it got (once, for the same redirect address) or for a refresh token.
    /// </summary>
    public class GoogleSignInService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> _redirectUrisByCode = new ConcurrentDictionary<string, string>();
        public GoogleSignInService(string clientId, string clientSecret)
        {
            ClientId = clientId;
            ClientSecret = clientSecret;
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string ClientId { get; private set; }

        public string ClientSecret { get; private set; }

        public string Url { get; private set; }

        public string AuthorizationUrl
        {
            get { return Url + "auth"; }
        }

        public string TokenUrl
        {
            get { return Url + "token"; }
        }

        /// <summary>The browser: opens the page at the address and follows where it sends it.</summary>
        public static void Browse(string url)
        {
            using (var client = new WebClient())
            {
                client.DownloadString(url);
            }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                var response = context.Response;
                // Every path other than /auth is served as the token endpoint here, whatever the
                // method.
                if (context.Request.Url.AbsolutePath == "/auth")
                {
                    var query = Parse(context.Request.Url.Query.TrimStart('?'));
                    var code = Guid.NewGuid().ToString("N");
                    // Any redirect address is taken and the client id is not checked here, whereas
                    // Google's consent page refuses a client or redirect address that is not
                    // registered.
                    _redirectUrisByCode[code] = query["redirect_uri"];
                    response.Redirect(query["redirect_uri"] + "?code=" + code + "&state=" + Uri.EscapeDataString(query.ContainsKey("state") ? query["state"] : ""));
                    response.Close();
                    continue;
                }
                Dictionary<string, string> form;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    form = Parse(reader.ReadToEnd());
                }
                string redirectUri;
                // Any non-empty refresh token is honoured here, whereas Google answers
                // invalid_grant for one it did not issue or has revoked.
                var json = form["client_id"] != ClientId || form["client_secret"] != ClientSecret ? "{\"error\":\"invalid_client\"}"
                    : form["grant_type"] == "authorization_code" && _redirectUrisByCode.TryRemove(form["code"], out redirectUri) && redirectUri == form["redirect_uri"]
                        ? Token("\"refresh_token\":\"1//" + Guid.NewGuid().ToString("N") + "\",")
                    : form["grant_type"] == "refresh_token" && !string.IsNullOrEmpty(form["refresh_token"]) ? Token("")
                    : "{\"error\":\"invalid_grant\"}";
                response.StatusCode = json.Contains("\"error\"") ? 400 : 200;
                response.ContentType = "application/json";
                using (var writer = new StreamWriter(response.OutputStream))
                {
                    writer.Write(json);
                }
            }
        }

        private static string Token(string refreshToken)
        {
            return "{\"access_token\":\"ya29." + Guid.NewGuid().ToString("N") + "\"," + refreshToken + "\"expires_in\":3599,\"token_type\":\"Bearer\"}";
        }

        private static Dictionary<string, string> Parse(string parameters)
        {
            return parameters.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p.Length > 1 ? p[1].Replace('+', ' ') : ""));
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
