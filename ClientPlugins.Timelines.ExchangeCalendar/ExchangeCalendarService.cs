/*
 * Reads calendar items for one mailbox from the hosted Exchange Web Services endpoint, using basic
 * credentials over HTTPS. GetCalendarItems builds the client and a calendar view for the time
 * window, then runs the find request. It closes the client on success, or aborts it on any failure
 * before rethrowing. GetCalendarItemsFromExchange issues a shallow search of the default calendar
 * folder. It turns a non-success first response message into an exception and returns an empty
 * array when the folder holds no items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Oblatix.CyveTor.Client.Exchange365WebService;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            var serviceUrl = new Uri(@"https://outlook.office365.com/EWS/Exchange.asmx");
            // Transport security with the Basic credential type sends the username and password in
            // an HTTP header, protected by the TLS connection.
            var binding = new BasicHttpBinding()
                              {
                                  Security =
                                      {
                                          Mode = BasicHttpSecurityMode.Transport,
                                          Transport = {ClientCredentialType = HttpClientCredentialType.Basic}
                                      }
                              };
            var endpoint = new EndpointAddress(serviceUrl);
            var client = new ExchangeServicePortTypeClient(binding, endpoint) {ClientCredentials = {UserName = {UserName = username, Password = password}}};

            // The view caps the result at 99 entries for the window.
            var view = new CalendarViewType()
                           {
                               StartDate = from,
                               EndDate = to,
                               MaxEntriesReturned = 99,
                               MaxEntriesReturnedSpecified = true
                           };

            try
            {
                var items = GetCalendarItemsFromExchange(client, view);
                // The response has already been received, so closing here does not affect
                // enumerating the returned items.
                client.Close();
                return items;
            }
            catch
            {
                // Abort is used rather than Close because closing a faulted WCF channel throws
                // itself, which would hide the original exception.
                client.Abort();
                throw;
            }
        }

        private static IEnumerable<CalendarItemType> GetCalendarItemsFromExchange(ExchangeServicePortTypeClient client, CalendarViewType calendarView)
        {
            var findItemReq = new FindItemType
            {
                ParentFolderIds = new BaseFolderIdType[] { new DistinguishedFolderIdType() }
            };
            ((DistinguishedFolderIdType)findItemReq.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;

            findItemReq.Traversal = ItemQueryTraversalType.Shallow;

            var itemProperties = new ItemResponseShapeType { BaseShape = DefaultShapeNamesType.AllProperties };
            findItemReq.Item = calendarView;
            findItemReq.ItemShape = itemProperties;

            FindItemResponseType response;
            // The leading nulls leave those optional header arguments unset, and only the
            // precision argument is given.
            client.FindItem(null, null, null, null, DateTimePrecisionType.Seconds, findItemReq, out response);

            // Only the first response message is examined, since the request searches a single
            // folder.
            if (response.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
            {
                throw new Exception(string.Format("Error:\r\n{0}\r\n{1}", response.ResponseMessages.Items[0].ResponseCode, response.ResponseMessages.Items[0].MessageText));
            }

            var responseMessageType = ((FindItemResponseMessageType)response.ResponseMessages.Items[0]);
            var rootFolder = ((ArrayOfRealItemsType)responseMessageType.RootFolder.Item);

            if (rootFolder.Items == null)
                return new CalendarItemType[0];

            // Each item is cast to CalendarItemType, and an item of another type would throw
            // InvalidCastException when enumerated.
            return rootFolder.Items.Cast<CalendarItemType>();
        }

    }
}
