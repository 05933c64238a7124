/*
 * Downloads a timeline over HTTP and parses it as XML. GetTimelineAsync builds the query URL for
 * the time range, GetAsync fetches the response body, and MemoryXmlSerializer turns that text into
 * a TimelineDto. Each method passes any exception to AsyncExceptionHandler and rethrows it, so a
 * failure inside GetAsync is handled twice on its way out.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Xml;
using ClientPlugins.Timelines.WebSource.Dto;
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ClientPlugins.Timelines.WebSource
{
	public static class HttpHelper
	{
		public static async Task<TimelineDto> GetTimelineAsync(WebSourceTimelineSourceAddress sourceAddress, DateTime fromTime, DateTime toTime)
		{
			try
			{
				var serializer = new MemoryXmlSerializer<TimelineDto>();
				var xml = await GetAsync(WebSourceUrlFactory.GetTimelineQuery(sourceAddress.Url, fromTime, toTime), sourceAddress.Username, sourceAddress.Password).ConfigureAwait(false);
				return serializer.Deserialize(xml);
			}
			catch (Exception e)
			{
				AsyncExceptionHandler.Handle(e);
				throw;
			}
		}

		private static async Task<string> GetAsync(string url, string username, string password)
		{
			try
			{
				// A null username selects the process's default credentials; otherwise the given
				// username and password are sent.
				HttpClientHandler httpClientHandler = new HttpClientHandler()
				{
					Credentials = username == null ? CredentialCache.DefaultCredentials : new NetworkCredential(username, password)
				};

				using (var httpClient = new HttpClient(httpClientHandler))
				using (var response = await httpClient.GetAsync(url).ConfigureAwait(false))
				{
					// EnsureSuccessStatusCode throws on a non-success status, so only a successful
					// body reaches the caller.
					return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
				}
			}
			catch (Exception e)
			{
				AsyncExceptionHandler.Handle(e);
				throw;
			}
		}
	}
}
