// Stand-in for SharePoint's server object model (Microsoft.SharePoint.dll), a host program
// that can't run here. It holds only the members that TELLADEX.SendAsEmail calls, and the
// settable members a caller needs to set a site up in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public static SPContext Current { get; set; }
        public SPWeb Web { get; set; }
        public SPSite Site { get; set; }
    }

    public class SPSite
    {
        public SPWebApplication WebApplication { get; set; }
    }

    public class SPWeb
    {
        public SPListCollection Lists { get; } = new SPListCollection();
        public List<SPFile> Files { get; } = new List<SPFile>();
        public SPUser CurrentUser { get; set; }

        public SPFile GetFile(string url)
        {
            return Files.Find(file => file.ServerRelativeUrl == url);
        }
    }

    public class SPListCollection : List<SPList>
    {
        public SPList GetList(Guid listId, bool fetchMetadata)
        {
            return Find(list => list.ID == listId);
        }
    }

    public class SPList
    {
        public Guid ID { get; set; }
        public SPWeb ParentWeb { get; set; }
        public SPFieldCollection Fields { get; } = new SPFieldCollection();
        public List<SPListItem> Items { get; } = new List<SPListItem>();

        public SPListItem GetItemById(int id)
        {
            // Returns null for an ID that is not in the list, where SharePoint throws an
            // ArgumentException.
            return Items.Find(item => item.ID == id);
        }
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public int ID { get; set; }
        public SPList ParentList { get; set; }
        public SPFile File { get; set; }
        public SPAttachmentCollection Attachments { get; } = new SPAttachmentCollection();
        public SPFieldCollection Fields { get { return ParentList.Fields; } }

        public object this[string fieldName]
        {
            // An unset or unknown field name reads as null here, whereas SharePoint throws an
            // ArgumentException for a field the list lacks.
            get { object value; values.TryGetValue(fieldName, out value); return value; }
            set { values[fieldName] = value; }
        }
    }

    public class SPFieldCollection : List<SPField>
    {
        public bool ContainsField(string fieldName)
        {
            return Exists(field => field.InternalName == fieldName || field.Title == fieldName);
        }
    }

    public class SPField
    {
        public string Title { get; set; }
        public string InternalName { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnlyField { get; set; }
        public bool CanBeDeleted { get; set; }
        public bool? AllowDeletion { get; set; }

        public string GetFieldValueAsText(object value)
        {
            return value == null ? "" : value.ToString();
        }

        public string GetFieldValueAsHtml(object value)
        {
            return WebUtility.HtmlEncode(GetFieldValueAsText(value));
        }
    }

    // The attachments' file names; their files stand in the web under UrlPrefix + name.
    public class SPAttachmentCollection : List<string>
    {
        public string UrlPrefix { get; set; }
    }

    public class SPFile
    {
        private readonly byte[] content;

        public SPFile(string serverRelativeUrl, byte[] content)
        {
            ServerRelativeUrl = serverRelativeUrl;
            this.content = content;
        }

        public string ServerRelativeUrl { get; private set; }
        public string Name { get { return ServerRelativeUrl.Substring(ServerRelativeUrl.LastIndexOf('/') + 1); } }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(content);
        }
    }

    public class SPUser
    {
        public string Email { get; set; }
        public string Name { get; set; }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPWebApplication
    {
        public SPOutboundMailServiceInstance OutboundMailServiceInstance { get; set; }
        public string OutboundMailSenderAddress { get; set; }
        public string OutboundMailReplyToAddress { get; set; }
    }

    public class SPOutboundMailServiceInstance
    {
        public SPServer Server { get; set; }
    }

    public class SPServer
    {
        public string Address { get; set; }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class SPControl
    {
        public static SPWeb GetContextWeb(HttpContext context)
        {
            // Ignores the given HttpContext and returns the static context's web, while SharePoint
            // resolves the web from that request.
            return SPContext.Current.Web;
        }
    }
}
