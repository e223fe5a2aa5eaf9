/*
 * Tests the static SendAsEmail helpers on the site that SiteTests builds anew for each test. The
 * tests cover item lookup, subject choice, the three message formats, attachment links, the sender
 * text, address splitting and the outbound settings check. The expected texts follow from which
 * fields the site's item 1 holds and how each is flagged.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Xunit;

namespace TELLADEX.Tests
{
    public class SendAsEmailTests : SiteTests
    {
        [Fact]
        public void GetListItemFindsTheItemOfTheListById()
        {
            SPListItem second = AddItem(2);
            // Same checks identity: the helper returns the list's own item 2, found through the
            // current web.
            Assert.Same(second, SendAsEmail.GetListItem(list.ID.ToString(), "2"));
        }

        [Fact]
        public void GetDefaultSubjectTakesTitleElseNameElseNothing()
        {
            // Title comes first. Item 2 has a Title field but no value, so it falls back to Name.
            // Item 3 has neither and gives "", not null.
            Assert.Equal("Quarterly report", SendAsEmail.GetDefaultSubject(item));

            AddField("Name", "Name");
            SPListItem document = AddItem(2);
            document["Name"] = "report.docx";
            Assert.Equal("report.docx", SendAsEmail.GetDefaultSubject(document));
            Assert.Equal("", SendAsEmail.GetDefaultSubject(AddItem(3)));
        }

        [Fact]
        public void GetDefaultMessageListsTheIncludedFieldsWithValues()
        {
            string nl = Environment.NewLine;
            // Only Title, Notes, Owner and Status are listed. Last Modified is plain read-only,
            // Hidden Code is hidden, Attachments is left out, and Due has no value. Labels are
            // field titles padded so every value starts at column nine, and in text the value is
            // not encoded.
            Assert.Equal("Title:   Quarterly report" + nl + "Notes:   a < b & c" + nl + "Owner:   Ann" + nl + "Status:  Open" + nl,
                SendAsEmail.GetDefaultMessage(item, SendAsEmail.MessageFormat.Text));

            string font = "<FONT size=2 face=\"Courier New\">";
            // The HTML format turns the padding into &nbsp;, wraps each line in a Courier New FONT
            // tag ending in <br/>, and encodes the value.
            Assert.Equal(font + "Title:&nbsp;&nbsp;&nbsp;Quarterly report</FONT><br/>" + font + "Notes:&nbsp;&nbsp;&nbsp;a &lt; b &amp; c</FONT><br/>"
                + font + "Owner:&nbsp;&nbsp;&nbsp;Ann</FONT><br/>" + font + "Status:&nbsp;&nbsp;Open</FONT><br/>",
                SendAsEmail.GetDefaultMessage(item, SendAsEmail.MessageFormat.Html));

            string table = SendAsEmail.GetDefaultMessage(item, SendAsEmail.MessageFormat.HtmlTable);
            Assert.StartsWith("<table ", table);
            Assert.EndsWith("</tbody></table>" + nl, table);
            // Splitting on "<tr>" gives one piece more than there are rows, so four rows, one for
            // each listed field.
            Assert.Equal(4, table.Split(new[] { "<tr>" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("class=ms-rtetablecells>Notes:</td><td style=\"VERTICAL-ALIGN: top\" class=ms-rtetablecells>a &lt; b &amp; c</td></tr>", table);

            item.File = new SPFile("/Shared Documents/report.docx", new byte[0]);
            // An item carrying a File, as a document does, gets an empty default message.
            Assert.Equal("", SendAsEmail.GetDefaultMessage(item, SendAsEmail.MessageFormat.Text));
        }

        [Fact]
        public void GetAttachmentLinksHtmlLinksTheFileOrTheAttachments()
        {
            // Each href is UrlPrefix plus the name, and "&" is encoded in both the link and its
            // text.
            Assert.Equal("<ul><li><a href=\"/Lists/Tasks/Attachments/1/plan.txt\">plan.txt</a></li>"
                + "<li><a href=\"/Lists/Tasks/Attachments/1/Q&amp;A.txt\">Q&amp;A.txt</a></li></ul>",
                SendAsEmail.GetAttachmentLinksHtml(item));

            item.File = new SPFile("/Shared Documents/R&D.docx", new byte[0]);
            // The File wins over the item's attachments. An item with neither gives "" rather than
            // an empty list.
            Assert.Equal("<ul><li><a href=\"/Shared Documents/R&amp;D.docx\">R&amp;D.docx</a></li></ul>", SendAsEmail.GetAttachmentLinksHtml(item));
            Assert.Equal("", SendAsEmail.GetAttachmentLinksHtml(AddItem(2)));
        }

        [Fact]
        public void TheSenderIsTheCurrentUser()
        {
            // The text is "Name [Email]"; with no name it is the address alone. An empty address
            // gives no MailAddress at all and an empty text.
            Assert.Equal("Ann Smith [ann@example.com]", SendAsEmail.GetSenderMailAddressDisplayText());

            web.CurrentUser.Name = null;
            Assert.Equal("ann@example.com", SendAsEmail.GetSenderMailAddressDisplayText());

            web.CurrentUser.Email = "";
            Assert.Null(SendAsEmail.GetSenderMailAddress());
            Assert.Equal("", SendAsEmail.GetSenderMailAddressDisplayText());
        }

        [Fact]
        public void GetMailAddressesSplitsOnCommasAndSemicolons()
        {
            // Entries are trimmed, and empty ones such as the lone "," are dropped.
            Assert.Equal(new[] { "a@example.com", "b@example.com", "c@example.com" },
                SendAsEmail.GetMailAddresses(" a@example.com; b@example.com, ;c@example.com ").Select(a => a.Address));
            Assert.Empty(SendAsEmail.GetMailAddresses(""));
        }

        [Fact]
        public void OutgoingEmailNeedsAMailServiceInstanceWithAServer()
        {
            Assert.True(SendAsEmail.OutgoingEmailSettingsConfigured());

            // Both the service instance and its server are needed; losing either one is enough to
            // fail.
            webApp.OutboundMailServiceInstance.Server = null;
            Assert.False(SendAsEmail.OutgoingEmailSettingsConfigured());

            webApp.OutboundMailServiceInstance = null;
            Assert.False(SendAsEmail.OutgoingEmailSettingsConfigured());
        }
    }
}
