using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// The Google accounts of the timelines: signs in with Google, keeping each account's token in the content folder
    /// under the timeline's key, and reads the account's calendars and their events.
    /// </summary>
    public class GoogleCalendarService
    {
        /// <summary>The settings of the sign-in: the client's registration with Google, and the addresses of Google's sign-in
        /// service and of the browser, which stay Google's and the system's unless the environment names others.</summary>
        private const string ClientIdSetting = "CYVETOR_GOOGLE_CLIENT_ID";
        private const string ClientSecretSetting = "CYVETOR_GOOGLE_CLIENT_SECRET";
        private const string AuthorizationUrlSetting = "CYVETOR_GOOGLE_AUTH_URI";
        private const string TokenUrlSetting = "CYVETOR_GOOGLE_TOKEN_URI";
        private const string BrowserSetting = "BROWSER";

        private readonly IAuthorizationCodeFlow _flow;

        /// <summary>
        /// Tokens are stored as files directly in contentDir, because the true argument makes
        /// FileDataStore treat the folder as a full path. An unset client id or secret environment
        /// variable leaves that value null.
        /// </summary>
        public GoogleCalendarService(string contentDir)
        {
            _flow = new GoogleAuthorizationCodeFlow(new SignInSettings
            {
                ClientSecrets = new ClientSecrets { ClientId = Environment.GetEnvironmentVariable(ClientIdSetting), ClientSecret = Environment.GetEnvironmentVariable(ClientSecretSetting) },
                Scopes = new[] { CalendarService.Scope.CalendarReadonly },
                DataStore = new FileDataStore(contentDir, true)
            });
        }

        /// <summary>Signs in through the browser and keeps the token under the key; a token kept under the key is used again.</summary>
        public Task<UserCredential> GetCredentialsAsync(string key, CancellationToken cancellationToken)
        {
            return new AuthorizationCodeInstalledApp(_flow, new BrowserCodeReceiver()).AuthorizeAsync(key, cancellationToken);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string key)
        {
            using (var service = await CreateServiceAsync(key))
            {
                var calendars = await service.CalendarList.List().ExecuteAsync();
                return calendars.Items.Select(c => new GoogleCalendarListItem(c.Id, c.Summary)).ToArray();
            }
        }

        /// <summary>A group for each of the account's calendars that the ids name, with its events in the range, page by page, recurring ones as single events.</summary>
        public async Task<CalendarGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            using (var service = await CreateServiceAsync(timelineKey))
            {
                var groups = new List<CalendarGroup>();
                // Only calendars that appear in the account's list and are also named in
                // calendarIds are read, and any other id is ignored. calendarIds must not be null.
                foreach (var calendar in (await service.CalendarList.List().ExecuteAsync()).Items.Where(c => calendarIds.Contains(c.Id)))
                {
                    var request = service.Events.List(calendar.Id);
                    request.TimeMin = from;
                    request.TimeMax = to;
                    request.SingleEvents = true;
                    var events = new List<Event>();
                    // Pages are read until Google returns no next-page token. The token is set on
                    // the same request, so each execute fetches the following page.
                    do
                    {
                        var page = await request.ExecuteAsync();
                        events.AddRange(page.Items);
                        request.PageToken = page.NextPageToken;
                    }
                    while (request.PageToken != null);
                    groups.Add(new CalendarGroup
                    {
                        Id = calendar.Id,
                        Title = calendar.Summary,
                        Color = Convert.ToInt32(calendar.BackgroundColor.TrimStart('#'), 16),
                        CalendarEvents = events.Select(CalendarEvent.FromGoogleEvent).ToArray()
                    });
                }
                return groups.ToArray();
            }
        }

        private async Task<CalendarService> CreateServiceAsync(string key)
        {
            // Only a stored token is used here, and signing in through the browser happens only in
            // GetCredentialsAsync. A key with no stored token therefore throws.
            var token = await _flow.LoadTokenAsync(key, CancellationToken.None);
            if (token == null)
            {
                throw new InvalidOperationException("Not signed in to Google: add the timeline again");
            }
            // The credential lets the library refresh an expired access token through the flow.
            return new CalendarService(new BaseClientService.Initializer { HttpClientInitializer = new UserCredential(_flow, key, token), ApplicationName = "CyveTor" });
        }

        /// <summary>
        /// Lets the environment replace Google's authorization and token addresses. The revoke
        /// address is always Google's.
        /// </summary>
        private class SignInSettings : GoogleAuthorizationCodeFlow.Initializer
        {
            public SignInSettings()
                : base(Environment.GetEnvironmentVariable(AuthorizationUrlSetting) ?? GoogleAuthConsts.OidcAuthorizationUrl,
                    Environment.GetEnvironmentVariable(TokenUrlSetting) ?? GoogleAuthConsts.OidcTokenUrl, GoogleAuthConsts.RevokeTokenUrl)
            {
            }
        }

        /// <summary>Receives the sign-in's answer on loopback after opening Google's sign-in page in the browser.</summary>
        private class BrowserCodeReceiver : LocalServerCodeReceiver
        {
            /// <summary>
            /// When BROWSER is set, its value is started directly, without the shell, and the
            /// quoted URL is its only argument. The quotes keep a URL containing '&amp;' as a
            /// single argument.
            /// </summary>
            protected override bool OpenBrowser(string url)
            {
                var browser = Environment.GetEnvironmentVariable(BrowserSetting);
                if (string.IsNullOrEmpty(browser))
                {
                    return base.OpenBrowser(url);
                }
                Process.Start(new ProcessStartInfo(browser, "\"" + url + "\"") { UseShellExecute = false }).Dispose();
                return true;
            }
        }
    }
}
