/*
 * Builds and sends an email about one SharePoint list item, using the current request's context
 * (SPContext and HttpContext) throughout. The subject defaults to the item's Title or Name, and
 * the body is built from its visible, editable fields in one of three layouts. Attachments come
 * either from the item's own file, for a document library, or from its list attachments. SendEmail
 * checks that outbound mail is configured and that registration allows sending, then delivers over
 * SMTP. The web application's sender address goes in From, and the current user goes in Sender and
 * Reply-To.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

using System.Net.Mail;

namespace TELLADEX
{
    public class SendAsEmail
    {

        public const string ReleaseVersion = "Version 1.01 [12-11-2009]";

        public static string GetSenderMailAddressDisplayText()
        {
            // No current user, or a user without an email, yields an empty string rather than
            // null.
            MailAddress senderMailAddress = GetSenderMailAddress();
            if (senderMailAddress == null)
            {
                return "";
            }
            if ((senderMailAddress.DisplayName != null) && (senderMailAddress.DisplayName != "") && (senderMailAddress.DisplayName != senderMailAddress.Address))
            {
                return senderMailAddress.DisplayName + " [" + senderMailAddress.Address + "]";
            }
            return senderMailAddress.Address;
        }

        /// <summary>
        /// A document library item has a File, so it gets a single link to that file. Otherwise
        /// there is one link per attachment, built from UrlPrefix plus the file name. An item with
        /// neither produces an empty string, not an empty list.
        /// </summary>
        public static string GetAttachmentLinksHtml(SPListItem li)
        {
            StringBuilder htmlBuilder = new StringBuilder();
            if (li.File != null)
            {
                htmlBuilder.Append("<ul>");
                htmlBuilder.Append(GetAttachmentLink(li.File.ServerRelativeUrl, li.File.Name));
                htmlBuilder.Append("</ul>");
            }
            else if (li.Attachments.Count > 0)
            {
                htmlBuilder.Append("<ul>");

                foreach (string attachmentFileName in li.Attachments)
                {
                    htmlBuilder.Append(GetAttachmentLink(li.Attachments.UrlPrefix + attachmentFileName, attachmentFileName));
                }

                htmlBuilder.Append("</ul>");
            }
            return htmlBuilder.ToString();
        }

        /// <summary>
        /// The URL is attribute-encoded because it sits inside a quoted href. The name is
        /// HTML-encoded as link text, so names containing characters such as &amp; or &lt; render
        /// literally.
        /// </summary>
        public static string GetAttachmentLink(string url, string name)
        {
            StringBuilder linkBuilder = new StringBuilder();
            linkBuilder.Append("<li><a href=\"");
            linkBuilder.Append(System.Web.HttpUtility.HtmlAttributeEncode(url));
            linkBuilder.Append("\">");
            linkBuilder.Append(System.Web.HttpUtility.HtmlEncode(name));
            linkBuilder.Append("</a></li>");
            return linkBuilder.ToString();
        }

        public static List<MailAddress> GetMailAddresses(string s)
        {
            List<MailAddress> mailAddresses = new List<MailAddress>();
            if (s.Trim().Length > 0)
            {
                string[] addresses = s.Trim().Split(new char[] { ',', ';' });
                foreach (string address in addresses)
                {
                    if (address.Trim() != "")
                    {
                        mailAddresses.Add(new MailAddress(address.Trim()));
                    }
                }
            }
            return mailAddresses;
        }

        public static SPListItem GetListItem(string listId, string itemId)
        {
            // listId must parse as a Guid and itemId as an integer, otherwise a FormatException is
            // thrown before the list is looked up.
            return (SPContext.Current.Web.Lists.GetList(new Guid(listId), false).GetItemById(Convert.ToInt32(itemId)));
        }

        public static bool IncludeFieldInMessage(SPField fld)
        {
            // A field is kept only when it is not hidden and not titled Attachments. It must also
            // be either writable or deletable, so read-only fields are dropped unless they can be
            // deleted.
            return ((!fld.Hidden) && (fld.Title != "Attachments") && ((!fld.ReadOnlyField) || (fld.CanBeDeleted) || (fld.AllowDeletion == true)));
        }

        /// <summary>
        /// Html pads titles with non-breaking spaces in a monospaced font, HtmlTable renders a
        /// two-column table, and Text pads with ordinary spaces.
        /// </summary>
        public enum MessageFormat
        {
            Html,
            HtmlTable,
            Text
        }

        public static string GetDefaultSubject(SPListItem li)
        {
            // Title takes priority over Name. An empty string is returned when neither field
            // exists or both values are null.
            if ((li.Fields.ContainsField("Title")) && (li["Title"] != null))
            {
                return li["Title"].ToString();
            }
            else if ((li.Fields.ContainsField("Name")) && (li["Name"] != null))
            {
                return li["Name"].ToString();
            }
            else
            {
                return "";
            }
        }

        public static string GetDefaultMessage(SPListItem li, SendAsEmail.MessageFormat messageFormat)
        {
            // Documents get no generated body, because the file itself is attached when sending.
            if (li.File != null)
            {
                return "";
            }

            //Create grid to enter message.
            StringBuilder messageBuilder = new StringBuilder();

            if (messageFormat == SendAsEmail.MessageFormat.HtmlTable)
            {
                messageBuilder.AppendLine("<table style=\"DISPLAY: inline; BORDER-COLLAPSE: collapse; FONT-SIZE: 1em\" border=1><tbody>");
            }

            // For the padded layouts, the width is the longest included title plus its colon. For
            // example, if the longest title is "Due Date", the width is 9, and every title is
            // padded to 11 columns.
            int minSpaceCharLength = 0;
            string minSpaceChars = "";

            if (messageFormat != SendAsEmail.MessageFormat.HtmlTable)
            {
                // Determine maximum line length for fields.
                foreach (SPField fld in li.Fields)
                {
                    // A field whose properties throw is simply ignored for width purposes.
                    try
                    {
                        if (IncludeFieldInMessage(fld))
                        {

                            string tfld = fld.Title + ":"; // Add Colon Suffix to length to compensate

                            if (tfld.Length > minSpaceCharLength)
                            {
                                minSpaceCharLength = tfld.Length;
                            }
                        }
                    }
                    catch
                    {
                        continue;
                    }

                }

                minSpaceChars = "<div>";
                for (int b = 0; b < minSpaceCharLength + 2; b++)
                {
                    minSpaceChars += "&nbsp;";
                }

            }

            //Loop through fields

            string fldtitle;
            string fldvalue;
            object rawValue;
            // The second pass over the fields produces the output, using the width computed above.
            foreach (SPField fld in li.Fields)
            {
                fldtitle = "";
                fldvalue = "";
                try
                {
                    if (IncludeFieldInMessage(fld))
                    {
                        fldtitle = fld.Title + ":";
                        // The value is read by internal name, because display titles are not
                        // guaranteed to be unique keys.
                        rawValue = li[fld.InternalName];
                        if (rawValue == null)
                        {
                            fldvalue = "";
                        }
                        else
                        {
                            switch (messageFormat)
                            {
                                case MessageFormat.HtmlTable:
                                    // HtmlTable uses the field's HTML rendering, which is appended
                                    // unencoded later. The other formats use trimmed plain text.
                                    fldvalue = fld.GetFieldValueAsHtml(rawValue);
                                    break;
                                case MessageFormat.Html:
                                    fldvalue = fld.GetFieldValueAsText(rawValue).Trim();
                                    break;
                                case MessageFormat.Text:
                                    fldvalue = fld.GetFieldValueAsText(rawValue).Trim();
                                    break;
                                default:
                                    throw new ApplicationException("Invalid Message Format");
                            }
                        }
                    }
                }
                catch
                {
                    // Clearing the title on any exception makes the field drop out of the output
                    // instead of aborting the whole message.
                    fldtitle = "";
                }


                // Format output, efficiency is sacrificed for readability here
                if ((fldtitle != "") && (fldvalue != ""))
                {

                    switch (messageFormat)
                    {
                        case MessageFormat.HtmlTable:
                            messageBuilder.AppendLine("<tr>");
                            messageBuilder.Append("<td style=\"BACKGROUND-COLOR: #EEEEEE; VERTICAL-ALIGN: top\" class=ms-rtetablecells>");
                            // Only the title cell is encoded here; the value is already HTML from
                            // GetFieldValueAsHtml.
                            messageBuilder.Append(System.Web.HttpUtility.HtmlEncode(fldtitle));
                            messageBuilder.Append("</td>");
                            messageBuilder.Append("<td style=\"VERTICAL-ALIGN: top\" class=ms-rtetablecells>");
                            messageBuilder.Append(fldvalue);
                            messageBuilder.Append("</td>");
                            messageBuilder.AppendLine("</tr>");
                            break;
                        case MessageFormat.Html:
                            messageBuilder.Append("<FONT size=2 face=\"Courier New\">");
                            messageBuilder.Append(System.Web.HttpUtility.HtmlEncode(fldtitle));

                            // The padding count is width + 2 − title length. Because the width is
                            // the maximum title length, at least two spaces always follow each
                            // title. With width 9, "Title:" gets 5.
                            for (int space = 0; space < minSpaceCharLength + 2 - fldtitle.Length; space++)
                            {
                                messageBuilder.Append("&nbsp;");
                            }

                            messageBuilder.Append(System.Web.HttpUtility.HtmlEncode(fldvalue));
                            messageBuilder.Append("</FONT><br/>");
                            break;
                        case MessageFormat.Text:
                            messageBuilder.Append(fldtitle);
                            // This mirrors the Html case, using real spaces and a line break after
                            // each field.
                            for (int space = 0; space < minSpaceCharLength + 2 - fldtitle.Length; space++)
                            {
                                messageBuilder.Append(" ");
                            }
                            messageBuilder.Append(fldvalue);
                            messageBuilder.AppendLine();
                            break;
                        default:
                            throw new ApplicationException("Invalid Message Format");
                    }
                }

            }
            // The table is closed even when no rows were added.
            if (messageFormat == SendAsEmail.MessageFormat.HtmlTable)
            {
                messageBuilder.AppendLine("</tbody></table>");
            }

            return messageBuilder.ToString();
        }

        public static bool OutgoingEmailSettingsConfigured()
        {
            SPWebApplication webApp = SPContext.Current.Site.WebApplication;
            // Both the outbound service instance and its server must exist; SendEmail relies on
            // this to dereference Server.
            return ((webApp.OutboundMailServiceInstance != null) &&
                webApp.OutboundMailServiceInstance.Server != null);
        }

        public static MailAddress GetSenderMailAddress()
        {
            MailAddress mailFrom = null;

            // The web comes from the current HTTP context, so this needs a live request.
            SPWeb web = Microsoft.SharePoint.WebControls.SPControl.GetContextWeb(System.Web.HttpContext.Current);
            SPUser currentUser = web.CurrentUser;
            // The user's Name becomes the display name only when it is non-empty.
            if ((currentUser != null) && (currentUser.Email != null) && (currentUser.Email != ""))
            {
                if ((currentUser.Name != null) && (currentUser.Name != ""))
                {
                    mailFrom = new MailAddress(currentUser.Email, currentUser.Name);
                }
                else
                {
                    mailFrom = new MailAddress(currentUser.Email);
                }
            }
            return mailFrom;
        }

        public static void SendEmail(string emailTo, string emailSubject, string emailMessage, SPListItem li, SendAsEmail.MessageFormat messageFormat)
        {
            // Configuration is checked first, so nothing else runs when outbound mail is missing.
            if (!OutgoingEmailSettingsConfigured())
            {
                throw new ApplicationException("Outgoing email settings have not been configured in SharePoint Central Administration.");
            }

            //Validate Registration
            Registration registration = new Registration("SendAsEmail");

            // Sending is refused with an ApplicationException once the registration reports the
            // trial as expired. The exception message includes the expiry date.
            bool notExpired = !registration.IsTrialExpired();

            if (!notExpired)
            {
                throw new ApplicationException("The 30-day trial of Send As Email expired on " + registration.GetTrialExpiresOn().ToShortDateString() + ".  Please visit <a href=\"http://www.vendor.example\">www.vendor.example</a> to purchase a server license and registration code.");
            }

            SPWebApplication webApp = SPContext.Current.Site.WebApplication;
            // Server is non-null here because of the configuration check at the start of the
            // method.
            string outboundMailServer = webApp.OutboundMailServiceInstance.Server.Address;
            string outboundMailSenderAddress = webApp.OutboundMailSenderAddress;
            string outboundMailReplyToAddress = webApp.OutboundMailReplyToAddress;


            SmtpClient sendMailClient = new SmtpClient();
            sendMailClient.Host = outboundMailServer;
            // The SMTP host is taken from the web application's settings, while the port is fixed
            // at 25.
            sendMailClient.Port = 25;
            sendMailClient.DeliveryMethod = SmtpDeliveryMethod.Network;

            MailMessage mailMessage = new MailMessage();
            // From is always the web application's configured sender address. The current user,
            // when known, is set as Sender and Reply-To below, so replies reach them.
            mailMessage.From = new MailAddress(outboundMailSenderAddress);

            //Set Subject
            mailMessage.Subject = emailSubject;


            //Add To Email Addresses
            foreach (MailAddress emailAddress in GetMailAddresses(emailTo))
            {
                // Invalid recipient text throws during parsing, before anything is sent.
                mailMessage.To.Add(emailAddress);
            }

            //Set From & Reply To Email Addresses
            MailAddress sender = GetSenderMailAddress();
            if (sender != null)
            {
                // An anonymous or email-less user leaves Reply-To and Sender unset.
                mailMessage.ReplyTo = sender;
                mailMessage.Sender = sender;
            }


            //Set Body
            mailMessage.IsBodyHtml = ((messageFormat == SendAsEmail.MessageFormat.Html) || (messageFormat == SendAsEmail.MessageFormat.HtmlTable));
            mailMessage.Body = emailMessage;

            //Add Attachments

            if (li.File == null)
            {
                // Each list attachment is fetched through the parent web by its full URL and
                // streamed into the message under its file name.
                SPWeb web = li.ParentList.ParentWeb;
                foreach (string attachmentFileName in li.Attachments)
                {
                    SPFile attachmentFile = web.GetFile(li.Attachments.UrlPrefix + attachmentFileName);
                    mailMessage.Attachments.Add(new Attachment(attachmentFile.OpenBinaryStream(), attachmentFile.Name));
                }
            }
            else
            {
                // A document is attached as its own file, matching the empty body produced by
                // GetDefaultMessage.
                mailMessage.Attachments.Add(new Attachment(li.File.OpenBinaryStream(), li.File.Name));
            }



            // Send blocks until the SMTP server accepts the message or throws.
            sendMailClient.Send(mailMessage);
        }

    }
}
