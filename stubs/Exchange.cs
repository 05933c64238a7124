// Stand-in for the client's proxy of the Office 365 Exchange web service
// (Oblatix.CyveTor.Client.Exchange365WebService), which can't be reached here: FindItem answers from
// the mailbox data file Exchange.xml in the folder named by CYVETOR_SERVICE_DATA (see README).
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Serialization;

namespace Oblatix.CyveTor.Client.Exchange365WebService
{
    [ServiceContract]
    public interface ExchangeServicePortType
    {
        [OperationContract]
        FindItemResponseType FindItem(FindItemType findItem);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>
    {
        /// <summary>
        /// The binding and address go to ClientBase, but FindItem below never opens a channel to
        /// them, whereas a generated proxy sends its request to that address.
        /// </summary>
        public ExchangeServicePortTypeClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>The mailbox's calendar items in the calendar view's range, by start, at most MaxEntriesReturned;
        /// an error response when the user name or password is not the mailbox's.</summary>
        public void FindItem(object exchangeImpersonation, object managementRole, object requestVersion, object timeZoneContext,
            DateTimePrecisionType dateTimePrecision, FindItemType findItem, out FindItemResponseType findItemResult)
        {
            // The stub ignores the first four arguments and the precision, which a generated proxy
            // sends as SOAP headers. It also ignores the folder ids, traversal and item shape in
            // findItem and reads only the calendar view.
            Mailbox mailbox;
            // The mailbox file is read afresh on every call, so changes to Exchange.xml show up on
            // the next request.
            using (var reader = File.OpenText(ServiceData.GetFile("Exchange.xml", "the Exchange web service")))
            {
                mailbox = (Mailbox)new XmlSerializer(typeof(Mailbox)).Deserialize(reader);
            }
            ResponseMessageType message;
            if (mailbox.User != ClientCredentials.UserName.UserName || mailbox.Password != ClientCredentials.UserName.Password)
            {
                message = new ResponseMessageType { ResponseClass = ResponseClassType.Error, ResponseCode = "ErrorAccessDenied", MessageText = "The user name or password is incorrect." };
            }
            else
            {
                var view = (CalendarViewType)findItem.Item;
                var items = (mailbox.Items ?? new CalendarItemType[0])
                    .Where(i => i.Start.ToLocalTime() < view.EndDate && i.End.ToLocalTime() > view.StartDate)
                    .OrderBy(i => i.Start)
                    .Take(view.MaxEntriesReturnedSpecified ? view.MaxEntriesReturned : int.MaxValue);
                message = new FindItemResponseMessageType
                {
                    ResponseClass = ResponseClassType.Success,
                    RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.ToArray<ItemType>() } }
                };
            }
            findItemResult = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = new[] { message } } };
        }
    }

    /// <summary>The mailbox data file: its user, password and calendar items (times in UTC, as Exchange answers).</summary>
    [XmlRoot("Mailbox")]
    public class Mailbox
    {
        [XmlAttribute]
        public string User { get; set; }

        [XmlAttribute]
        public string Password { get; set; }

        [XmlElement("CalendarItem")]
        public CalendarItemType[] Items { get; set; }
    }

    public enum DateTimePrecisionType
    {
        Seconds
    }

    public enum DistinguishedFolderIdNameType
    {
        calendar
    }

    public enum ItemQueryTraversalType
    {
        Shallow
    }

    public enum DefaultShapeNamesType
    {
        AllProperties
    }

    public enum ResponseClassType
    {
        Success,
        Error
    }

    public abstract class BasePagingType
    {
    }

    public class CalendarViewType : BasePagingType
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int MaxEntriesReturned { get; set; }
        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    public abstract class BaseFolderIdType
    {
    }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public class FindItemType
    {
        public BaseFolderIdType[] ParentFolderIds { get; set; }
        public ItemQueryTraversalType Traversal { get; set; }
        public BasePagingType Item { get; set; }
        public ItemResponseShapeType ItemShape { get; set; }
    }

    public class ResponseMessageType
    {
        public ResponseClassType ResponseClass { get; set; }
        public string ResponseCode { get; set; }
        public string MessageText { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        public ResponseMessageType[] Items { get; set; }
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class FindItemParentType
    {
        public object Item { get; set; }
    }

    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    public class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    public class ItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }

        [XmlArrayItem("String")]
        public string[] Categories { get; set; }
    }

    public class CalendarItemType : ItemType
    {
        public bool IsAllDayEvent { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Location { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        public ItemType[] Items { get; set; }
    }
}

namespace Oblatix.CyveTor.Client
{
    /// <summary>The folder of the data files that the stand-ins of outside services answer from.</summary>
    public static class ServiceData
    {
        public const string FolderVariable = "CYVETOR_SERVICE_DATA";

        public static string GetFile(string name, string service)
        {
            var folder = Environment.GetEnvironmentVariable(FolderVariable);
            if (string.IsNullOrEmpty(folder) || !File.Exists(Path.Combine(folder, name)))
            {
                throw new InvalidOperationException(string.Format("{0} can't be reached: no {1} in the folder {2} names", service, name, FolderVariable));
            }
            return Path.Combine(folder, name);
        }
    }
}
