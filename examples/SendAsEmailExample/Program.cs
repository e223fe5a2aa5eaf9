using System;
using System.Text;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace TELLADEX
{
    // Mails a list item as a SharePoint page does, with the SharePoint stand-in doing SharePoint's part.
    // Arguments: the recipients, then the outbound mail server (default localhost).
    public class Program
    {
        public static void Main(string[] args)
        {
            Registration registration = new Registration("SendAsEmail");
            // SendEmail throws an ApplicationException unless a trial is running under the app
            // name SendAsEmail. Running the example again keeps the first expiry instead of
            // restarting the 30 days.
            registration.InitTrialVersion();
            Console.WriteLine(registration.GetRegistrationMessage());

            SPWebApplication webApp = new SPWebApplication { OutboundMailSenderAddress = "sharepoint@example.com" };
            // With one argument the server is "localhost"; a second argument replaces it.
            // OutgoingEmailSettingsConfigured needs both this instance and its Server to be set.
            webApp.OutboundMailServiceInstance = new SPOutboundMailServiceInstance { Server = new SPServer { Address = args.Length > 1 ? args[1] : "localhost" } };
            SPWeb web = new SPWeb { CurrentUser = new SPUser { Name = "Ann Smith", Email = "ann@example.com" } };
            SPList list = new SPList { ID = Guid.NewGuid(), ParentWeb = web };
            list.Fields.Add(new SPField { Title = "Title", InternalName = "Title" });
            list.Fields.Add(new SPField { Title = "Due Date", InternalName = "DueDate" });
            // Hidden fields are left out of the default message, so this value is not printed.
            list.Fields.Add(new SPField { Title = "Workflow", InternalName = "Workflow", Hidden = true });
            web.Lists.Add(list);

            SPListItem newItem = new SPListItem { ID = 1, ParentList = list };
            newItem["Title"] = "Quarterly report";
            newItem["DueDate"] = "2026-12-31";
            newItem["Workflow"] = "42";
            // The prefix plus each attachment name must equal an SPFile's ServerRelativeUrl
            // exactly, or the attachment's bytes are not found in the web.
            newItem.Attachments.UrlPrefix = "/Lists/Reports/Attachments/1/";
            newItem.Attachments.Add("figures.csv");
            web.Files.Add(new SPFile("/Lists/Reports/Attachments/1/figures.csv", Encoding.ASCII.GetBytes("quarter,sales\nQ4,120\n")));
            list.Items.Add(newItem);
            SPContext.Current = new SPContext { Web = web, Site = new SPSite { WebApplication = webApp } };

            // Both IDs are passed as text, as a page's query string would give them.
            SPListItem li = SendAsEmail.GetListItem(list.ID.ToString(), "1");
            string subject = SendAsEmail.GetDefaultSubject(li);
            Console.WriteLine("Subject: " + subject);
            // Write rather than WriteLine, since the text format already ends each field line with
            // a newline.
            Console.Write(SendAsEmail.GetDefaultMessage(li, SendAsEmail.MessageFormat.Text));
            Console.WriteLine("Attachments: " + SendAsEmail.GetAttachmentLinksHtml(li));
            Console.WriteLine("From: " + SendAsEmail.GetSenderMailAddressDisplayText());
            try
            {
                // args[0] may hold several recipients split by commas or semicolons. With no
                // arguments, the index error is thrown here inside the try and only its message is
                // printed.
                SendAsEmail.SendEmail(args[0], subject, SendAsEmail.GetDefaultMessage(li, SendAsEmail.MessageFormat.HtmlTable), li, SendAsEmail.MessageFormat.HtmlTable);
                Console.WriteLine("Sent");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
