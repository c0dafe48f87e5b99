// The EWS service-reference types that LegacyApi/ExchangeCalendarService uses: the FindItem client
// and the contract types of its request and response, with the members it reads and sets, in EWS's
// messages and types namespaces.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS
{
    /// <summary>
    /// These are the two EWS XML namespaces. Requests and responses live in messages, and their
    /// parts live in types. An element in the wrong namespace is not matched when read.
    /// </summary>
    public static class EwsNamespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    /// <summary>
    /// ConfigurationName is the contract name that an endpoint in configuration must use. This
    /// client takes its binding and address in code instead.
    /// </summary>
    [ServiceContract(Namespace = EwsNamespaces.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// ReplyAction "*" accepts a reply with any action header. SupportFaults lets SOAP faults
        /// come back through the XmlSerializer.
        /// </summary>
        [OperationContract(Action = EwsNamespaces.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// The message is unwrapped, so the body holds the FindItem element itself, named by the member
    /// below, with no operation wrapper around it.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageBodyMember(Name = "FindItem", Namespace = EwsNamespaces.Messages)]
        public FindItemType FindItem1;
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemType
    {
        [XmlElement(Namespace = EwsNamespaces.Messages)]
        public ItemResponseShapeType ItemShape { get; set; }

        /// <summary>
        /// Only CalendarViewType is mapped, and it is written as a CalendarView element. Another
        /// BasePagingType here cannot be serialized.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType), Namespace = EwsNamespaces.Messages)]
        public BasePagingType Item { get; set; }

        /// <summary>
        /// The array element sits in messages, but each DistinguishedFolderId item sits in types.
        /// No other kind of folder id is mapped.
        /// </summary>
        [XmlArray(Namespace = EwsNamespaces.Messages)]
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = EwsNamespaces.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds { get; set; }

        [XmlAttribute]
        public ItemQueryTraversalType Traversal { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemResponseShapeType
    {
        [XmlElement(Namespace = EwsNamespaces.Types)]
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    /// <summary>
    /// Enum members are written by name, so their spelling is the wire text. Renaming one changes
    /// what EWS receives or can read.
    /// </summary>
    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    [XmlInclude(typeof(CalendarViewType))]
    [XmlType(Namespace = EwsNamespaces.Types)]
    public abstract class BasePagingType
    {
        [XmlAttribute]
        public int MaxEntriesReturned { get; set; }

        /// <summary>
        /// XmlSerializer writes MaxEntriesReturned only while this is true. Setting the count alone
        /// sends no limit.
        /// </summary>
        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarViewType : BasePagingType
    {
        /// <summary>
        /// This is sent as xs:dateTime. A Utc value gets Z, a Local one gets its offset, and an
        /// Unspecified one gets none, so the Kind decides which instant EWS reads.
        /// </summary>
        [XmlAttribute]
        public DateTime StartDate { get; set; }

        [XmlAttribute]
        public DateTime EndDate { get; set; }
    }

    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = EwsNamespaces.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// This is lower case because the member name is sent exactly as written.
        /// </summary>
        calendar
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseType
    {
        [XmlElement(Namespace = EwsNamespaces.Messages)]
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only FindItemResponseMessage elements are read; any other element in the list is
        /// skipped.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType), Namespace = EwsNamespaces.Messages)]
        public ResponseMessageType[] Items { get; set; }
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ResponseMessageType
    {
        [XmlElement(Namespace = EwsNamespaces.Messages)]
        public string MessageText { get; set; }

        [XmlElement(Namespace = EwsNamespaces.Messages)]
        public string ResponseCode { get; set; }

        /// <summary>
        /// When the attribute is missing, this stays Success, the enum's first member, so an absent
        /// ResponseClass reads as success.
        /// </summary>
        [XmlAttribute]
        public ResponseClassType ResponseClass { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        [XmlElement(Namespace = EwsNamespaces.Messages)]
        public FindItemParentType RootFolder { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// This is null when the folder holds no Items element; otherwise it is an
        /// ArrayOfRealItemsType.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType), Namespace = EwsNamespaces.Types)]
        public object Item { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem elements become items; any other item kind is dropped.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType), Namespace = EwsNamespaces.Types)]
        public ItemType[] Items { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    [XmlInclude(typeof(CalendarItemType))]
    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemType
    {
        [XmlElement]
        public ItemIdType ItemId { get; set; }

        [XmlElement]
        public string Subject { get; set; }

        [XmlArray]
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarItemType : ItemType
    {
        [XmlElement]
        public DateTime Start { get; set; }

        [XmlElement]
        public DateTime End { get; set; }

        /// <summary>
        /// A missing element leaves false, just as missing Start and End stay DateTime.MinValue.
        /// </summary>
        [XmlElement]
        public bool IsAllDayEvent { get; set; }

        [XmlElement]
        public string Location { get; set; }
    }
}
