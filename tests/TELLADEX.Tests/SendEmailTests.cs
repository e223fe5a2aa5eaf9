/*
 * Sends real mail through SMTP to the MailServer, which the site names as its outbound server, and
 * checks the parsed result. Each test gets its own server bound to port 25 and its own site.
 * Dispose releases the port so the next test can bind it. The constructor removes the SendAsEmail
 * registration key, so a test sends only if it starts a trial itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using MimeKit;
using Xunit;

namespace TELLADEX.Tests
{
    // Sends to a mail server on port 25 of this machine, the outbound server that the site names.
    public class SendEmailTests : SiteTests, IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so the port is bound before any test
        /// body.
        /// </summary>
        private readonly MailServer server = new MailServer();

        public SendEmailTests()
        {
            TestRegistry.Clear("SendAsEmail");
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Decodes the part's transfer encoding, such as base64, back to the bytes that were sent.
        /// </summary>
        private static byte[] Content(MimeEntity attachment)
        {
            MemoryStream content = new MemoryStream();
            ((MimePart)attachment).Content.DecodeTo(content);
            return content.ToArray();
        }

        [Fact]
        public void SendEmailMailsTheItemWithItsAttachmentsDuringTheTrial()
        {
            new Registration("SendAsEmail").InitTrialVersion();
            string message = SendAsEmail.GetDefaultMessage(item, SendAsEmail.MessageFormat.HtmlTable);

            // Two recipients are separated by "; ", and both land in To.
            SendAsEmail.SendEmail("a@example.com; b@example.com", "Quarterly report", message, item, SendAsEmail.MessageFormat.HtmlTable);

            MimeMessage mail = Assert.Single(server.Received);
            Assert.Equal("Quarterly report", mail.Subject);
            Assert.Equal(message, mail.HtmlBody);
            // From is the web application's sender address. Reply-To and Sender are the current
            // user with her display name.
            Assert.Equal("sharepoint@example.com", mail.From.ToString());
            Assert.Equal("a@example.com, b@example.com", mail.To.ToString());
            Assert.Empty(mail.Cc);
            Assert.Equal("\"Ann Smith\" <ann@example.com>", mail.ReplyTo.ToString());
            Assert.Equal("\"Ann Smith\" <ann@example.com>", mail.Sender.ToString());
            // Attachments keep the collection's order and their names, "&" included. The binary
            // bytes survive the encoding unchanged.
            Assert.Equal(new[] { "plan.txt", "Q&A.txt" }, mail.Attachments.Select(a => a.ContentDisposition.FileName));
            Assert.Equal(Encoding.ASCII.GetBytes("the plan"), Content(mail.Attachments.First()));
            Assert.Equal(new byte[] { 0, 1, 2, 255 }, Content(mail.Attachments.Last()));
        }

        [Fact]
        public void SendEmailAttachesADocumentsFile()
        {
            new Registration("SendAsEmail").InitTrialVersion();
            item.File = new SPFile("/Shared Documents/report.docx", new byte[] { 80, 75, 3, 4 });

            SendAsEmail.SendEmail("a@example.com", "report.docx", "", item, SendAsEmail.MessageFormat.Text);

            // Single proves that once File is set, the item's two list attachments are not sent.
            MimeEntity attachment = Assert.Single(server.Received).Attachments.Single();
            Assert.Equal("report.docx", attachment.ContentDisposition.FileName);
            Assert.Equal(new byte[] { 80, 75, 3, 4 }, Content(attachment));
        }

        [Fact]
        public void SendEmailIsRefusedWithoutOutgoingSettingsOrTrial()
        {
            // No key at all is enough for the trial check to refuse the send.
            ApplicationException noTrial = Assert.Throws<ApplicationException>(
                () => SendAsEmail.SendEmail("a@example.com", "s", "m", item, SendAsEmail.MessageFormat.Text));
            Assert.StartsWith("The 30-day trial of Send As Email expired on ", noTrial.Message);

            new Registration("SendAsEmail").InitTrialVersion();
            webApp.OutboundMailServiceInstance = null;
            ApplicationException notConfigured = Assert.Throws<ApplicationException>(
                () => SendAsEmail.SendEmail("a@example.com", "s", "m", item, SendAsEmail.MessageFormat.Text));
            Assert.StartsWith("Outgoing email settings have not been configured", notConfigured.Message);
            // Neither refusal reaches the server, so both checks run before any connection.
            Assert.Empty(server.Received);
        }
    }
}
