using System.ServiceModel;
using System.Linq;
using Exchange365WS;
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
	public class ExchangeCalendarService
	{
		public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
		{
			// EWS_ADDRESS, if set, points the service at another EWS address.
			Uri address = new Uri(Environment.GetEnvironmentVariable("EWS_ADDRESS") ?? "https://partner.outlook.cn/ews/exchange.asmx");
			BasicHttpBinding binding = new BasicHttpBinding();
			binding.Security.Mode = BasicHttpSecurityMode.Transport;
			// Basic authentication sends the user name and password with every request. Transport
			// security keeps them inside HTTPS.
			binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
			EndpointAddress endpoint = new EndpointAddress(address);

			var serviceClient = new ExchangeServicePortTypeClient(binding, endpoint);

			serviceClient.ClientCredentials.UserName.UserName = username;
			serviceClient.ClientCredentials.UserName.Password = password;

			var calendarView = new CalendarViewType 
			{
				StartDate = from,
				EndDate = to,
				MaxEntriesReturned = 200,
				MaxEntriesReturnedSpecified = true
			};

			try
			{
				return GetCalendarItems(serviceClient, calendarView);
			}
			finally
			{
				if (serviceClient.State == CommunicationState.Faulted)
					serviceClient.Abort();
				else
					serviceClient.Close();
			}

		}

		private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient serviceClient, CalendarViewType calendarView)
		{
			// Build the request
			FindItemType request = new FindItemType();

			// Identify the calendar folder to search
			request.ParentFolderIds = new DistinguishedFolderIdType[] { new DistinguishedFolderIdType() };
			((DistinguishedFolderIdType)request.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;

			// Define the properties that should be included with the body of the items.
			ItemResponseShapeType shape = new ItemResponseShapeType() {BaseShape = DefaultShapeNamesType.AllProperties};

			// Return all items in the search folder
			request.Traversal = ItemQueryTraversalType.Shallow;
			// Using a calendar view limits results to items that fall between from and to.
			request.Item = calendarView;
			request.ItemShape = shape;

            var response = serviceClient.FindItem(new FindItemRequest { FindItem1 = request });

			// Parse the response. You only need to look at the first response message
			// because you only requested one folder.
			if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass == ResponseClassType.Success)
			{
				var findItemResponseMessage = (FindItemResponseMessageType) response.FindItemResponse1.ResponseMessages.Items[0];
				var calendarItems = (ArrayOfRealItemsType)findItemResponseMessage.RootFolder.Item;

			    // A range with no entries yields an empty array rather than null, so callers can
			    // enumerate the result directly.
			    return calendarItems.Items == null
			        ? new CalendarItemType[0]
			        : calendarItems.Items.Cast<CalendarItemType>();
			}

		    // Any non-success response becomes an exception that carries the response code and the
		    // server message.
		    throw new Exception(string.Format("FindItem failed: ResponseCode: {0}, Message: {1}", 
                response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode, response.FindItemResponse1.ResponseMessages.Items[0].MessageText));
		}
	}
}
