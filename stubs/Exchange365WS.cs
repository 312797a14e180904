// Plain stand-in of the generated EWS client Exchange365WS (not served): the members its one caller uses.
// It sends nothing: FindItem says so. Its caller stops at a hidden string before it gets here.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace Exchange365WS
{
    public enum DistinguishedFolderIdNameType { calendar }
    public enum DefaultShapeNamesType { IdOnly, Default, AllProperties }
    public enum ItemQueryTraversalType { Shallow, SoftDeleted, Associated }
    public enum DateTimePrecisionType { Seconds, Milliseconds }
    public enum ResponseClassType { Success, Warning, Error }

    public class BaseFolderIdType { }
    public class DistinguishedFolderIdType : BaseFolderIdType { public DistinguishedFolderIdNameType Id { get; set; } }
    public class ItemResponseShapeType { public DefaultShapeNamesType BaseShape { get; set; } }
    public class BasePagingType { public int MaxEntriesReturned { get; set; } public bool MaxEntriesReturnedSpecified { get; set; } }
    public class CalendarViewType : BasePagingType { public DateTime StartDate { get; set; } public DateTime EndDate { get; set; } }

    public class FindItemType
    {
        public BaseFolderIdType[] ParentFolderIds { get; set; }
        public ItemResponseShapeType ItemShape { get; set; }
        public ItemQueryTraversalType Traversal { get; set; }
        public BasePagingType Item { get; set; }
    }

    public class ItemIdType { public string Id { get; set; } }
    public class ItemType { public ItemIdType ItemId { get; set; } public string Subject { get; set; } public string[] Categories { get; set; } }

    public class CalendarItemType : ItemType
    {
        public bool IsAllDayEvent { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Location { get; set; }
    }

    public class ArrayOfRealItemsType { public ItemType[] Items { get; set; } }
    public class FindItemParentType { public object Item { get; set; } }

    public class ResponseMessageType
    {
        public ResponseClassType ResponseClass { get; set; }
        public string ResponseCode { get; set; }
        public string MessageText { get; set; }
    }

    public class FindItemResponseMessageType : ResponseMessageType { public FindItemParentType RootFolder { get; set; } }
    public class ArrayOfResponseMessagesType { public ResponseMessageType[] Items { get; set; } }
    public class BaseResponseMessageType { public ArrayOfResponseMessagesType ResponseMessages { get; set; } }
    public class FindItemResponseType : BaseResponseMessageType { }
    public class FindItemResponse { public FindItemResponseType FindItemResponse1 { get; set; } }

    /// <summary>
    /// Only findItem is kept and the other header arguments are dropped; the generated request type
    /// keeps each of them as a field.
    /// </summary>
    public class FindItemRequest(object exchangeImpersonation, object managementRole, object serializedSecurityContext,
        object mailboxCulture, DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
    {
        public FindItemType FindItem => findItem;
    }

    public class ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
    {
        public ClientCredentials ClientCredentials { get; } = new();

        /// <summary>
        /// Throws instead of sending, whereas the generated WCF client posts a SOAP FindItem
        /// request to the endpoint and returns the parsed response.
        /// </summary>
        public FindItemResponse FindItem(FindItemRequest request) =>
            throw new NotSupportedException($"The EWS client stand-in sends no request to {remoteAddress.Uri}");

        /// <summary>
        /// Close and Abort do nothing here; on the generated client they close or abort the WCF
        /// channel.
        /// </summary>
        public void Close() { }
        public void Abort() { }
    }
}
