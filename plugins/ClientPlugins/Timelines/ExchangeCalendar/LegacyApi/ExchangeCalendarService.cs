/*
 * Fetches calendar items for one user and date range from an Exchange SOAP service.
 * GetCalendarItems builds a basic HTTP binding and a client with the user's name and password, and
 * wraps the range in a calendar view. FindCalendarItems sends a single FindItem request for that
 * view and checks the status of one response message. It then returns the items in the response.
 * The client is closed after a successful call, and aborted when any step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        /// <summary>
        /// A new client is made for each call, so no connection state is shared between calls.
        /// </summary>
        public static IEnumerable<global::Exchange365WS.CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            var endpointAddress = new Uri(StringResources.GetString(18706));
            var binding = new BasicHttpBinding();
            // The security mode and the credential type are both read from the same integer-table
            // entry, cast to their own enums.
            binding.Security.Mode = (BasicHttpSecurityMode)ResourceArrays.GetInt(2);
            binding.Security.Transport.ClientCredentialType = (HttpClientCredentialType)ResourceArrays.GetInt(2);
            var endpoint = new EndpointAddress(endpointAddress);
            var exchangeServicePortTypeClient = new global::Exchange365WS.ExchangeServicePortTypeClient(binding, endpoint);
            exchangeServicePortTypeClient.ClientCredentials.UserName.UserName = username;
            exchangeServicePortTypeClient.ClientCredentials.UserName.Password = password;

            var calendarView = new global::Exchange365WS.CalendarViewType()
            {
                StartDate = from,
                EndDate = to
            };
            calendarView.MaxEntriesReturned = ResourceArrays.GetInt(16);
            // The service only uses MaxEntriesReturned when this Specified flag is true, and the
            // flag is true only when the table entry is nonzero.
            calendarView.MaxEntriesReturnedSpecified = ResourceArrays.GetInt(2) != 0;
            try
            {
                var items = FindCalendarItems(exchangeServicePortTypeClient, calendarView);
                // Close runs only after the response has been read. Enumerable.Cast is deferred,
                // so a bad item type shows up as an InvalidCastException when the caller
                // enumerates, outside this try.
                exchangeServicePortTypeClient.Close();
                return items;
            }
            catch
            {
                // Abort tears the channel down without the graceful handshake that Close does,
                // which could itself throw on a faulted channel. The bare throw keeps the original
                // exception and its stack.
                exchangeServicePortTypeClient.Abort();
                throw;
            }
        }

        private static IEnumerable<Exchange365WS.CalendarItemType> FindCalendarItems(global::Exchange365WS.ExchangeServicePortTypeClient client, global::Exchange365WS.CalendarViewType calendarView)
        {
            var findItem = new global::Exchange365WS.FindItemType();
            // The folder-id array length and the slot that gets filled both come from the integer
            // table.
            var parentFolderIds = new Exchange365WS.DistinguishedFolderIdType[ResourceArrays.GetInt(2)];
            parentFolderIds[ResourceArrays.GetInt(3)] = new Exchange365WS.DistinguishedFolderIdType();
            findItem.ParentFolderIds = parentFolderIds;
            ((Exchange365WS.DistinguishedFolderIdType)findItem.ParentFolderIds[ResourceArrays.GetInt(3)]).Id = (Exchange365WS.DistinguishedFolderIdNameType)ResourceArrays.GetInt(3);

            findItem.ItemShape = new global::Exchange365WS.ItemResponseShapeType()
            {
                BaseShape = (Exchange365WS.DefaultShapeNamesType)ResourceArrays.GetInt(8)
            };
            findItem.Traversal = (Exchange365WS.ItemQueryTraversalType)ResourceArrays.GetInt(3);
            findItem.Item = calendarView;

            // Every optional SOAP header is passed as null, and only the date-time precision is
            // given.
            Exchange365WS.FindItemResponse response = client.FindItem(new Exchange365WS.FindItemRequest(null, null, null, null, (Exchange365WS.DateTimePrecisionType)ResourceArrays.GetInt(3), null, findItem));

            // Only the message at this index is checked. Any result other than Success throws,
            // with the response code and message text put into the format string.
            if (response.FindItemResponse1.ResponseMessages.Items[ResourceArrays.GetInt(3)].ResponseClass != Exchange365WS.ResponseClassType.Success)
            {
                throw new Exception(string.Format(StringResources.GetString(19383),
                    response.FindItemResponse1.ResponseMessages.Items[ResourceArrays.GetInt(3)].ResponseCode,
                    response.FindItemResponse1.ResponseMessages.Items[ResourceArrays.GetInt(3)].MessageText));
            }

            // This assumes that message is a FindItemResponseMessageType whose RootFolder.Item is
            // an ArrayOfRealItemsType. Any other shape throws an InvalidCastException here.
            var items = (Exchange365WS.ArrayOfRealItemsType)((Exchange365WS.FindItemResponseMessageType)response.FindItemResponse1
                .ResponseMessages.Items[ResourceArrays.GetInt(3)]).RootFolder.Item;
            if (items.Items == null)
            {
                // An absent item list gives a new array instead of null, so callers can enumerate
                // without a null check.
                return new Exchange365WS.CalendarItemType[ResourceArrays.GetInt(3)];
            }

            return items.Items.Cast<Exchange365WS.CalendarItemType>();
        }
    }
}
