/*
 * Builds a small site in memory for the tests that derive from this class. The constructor wires
 * the web application, the web, the list and the static SPContext.Current. It then adds fields
 * flagged to cover each rule the default message uses, and item 1 with values and two attachments
 * whose bytes sit in the web's files. Each test instance replaces the static context, so tests
 * cannot run side by side.
 */
using System;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace TELLADEX.Tests
{
    // A small site: a web application with an outbound mail server, a web whose current user can send,
    // and a list whose item 1 has fields of every kind and two attachments.
    public abstract class SiteTests
    {
        protected readonly SPWebApplication webApp = new SPWebApplication();
        protected readonly SPWeb web = new SPWeb();
        /// <summary>
        /// Each instance gets a new list ID, so lookups from one test cannot find another test's
        /// list.
        /// </summary>
        protected readonly SPList list = new SPList { ID = Guid.NewGuid() };
        protected readonly SPListItem item;

        protected SiteTests()
        {
            webApp.OutboundMailSenderAddress = "sharepoint@example.com";
            webApp.OutboundMailServiceInstance = new SPOutboundMailServiceInstance { Server = new SPServer { Address = "localhost" } };
            web.CurrentUser = new SPUser { Name = "Ann Smith", Email = "ann@example.com" };
            web.Lists.Add(list);
            // The link goes both ways: the web finds the list by ID, and the list reaches its web.
            list.ParentWeb = web;
            SPContext.Current = new SPContext { Web = web, Site = new SPSite { WebApplication = webApp } };

            AddField("Title", "Title");
            // Item values are keyed by the internal name "Comments", while the message shows the
            // title "Notes".
            AddField("Notes", "Comments");
            SPField owner = AddField("Owner", "Owner");
            // Owner and Status are read-only but deletable, by CanBeDeleted or by AllowDeletion.
            // That keeps them in the message, while Last Modified, read-only alone, is left out.
            owner.ReadOnlyField = true;
            owner.CanBeDeleted = true;
            SPField status = AddField("Status", "Status");
            status.ReadOnlyField = true;
            status.AllowDeletion = true;
            AddField("Last Modified", "Modified").ReadOnlyField = true;
            AddField("Hidden Code", "HiddenCode").Hidden = true;
            AddField("Attachments", "Attachments");
            AddField("Due", "DueDate");

            item = AddItem(1);
            item["Title"] = "Quarterly report";
            item["Comments"] = "a < b & c";
            item["Owner"] = "Ann";
            item["Status"] = "Open";
            item["Modified"] = "yesterday";
            item["HiddenCode"] = "x";
            item["Attachments"] = "true";
            // Prefix plus name must equal the SPFile URLs below for the send to find each
            // attachment's bytes.
            item.Attachments.UrlPrefix = "/Lists/Tasks/Attachments/1/";
            item.Attachments.Add("plan.txt");
            item.Attachments.Add("Q&A.txt");
            web.Files.Add(new SPFile("/Lists/Tasks/Attachments/1/plan.txt", Encoding.ASCII.GetBytes("the plan")));
            web.Files.Add(new SPFile("/Lists/Tasks/Attachments/1/Q&A.txt", new byte[] { 0, 1, 2, 255 }));
        }

        /// <summary>
        /// Returns the field so callers can set its flags after adding it.
        /// </summary>
        protected SPField AddField(string title, string internalName)
        {
            SPField field = new SPField { Title = title, InternalName = internalName };
            list.Fields.Add(field);
            return field;
        }

        /// <summary>
        /// The new item belongs to the list but holds no values; callers fill in what a test needs.
        /// </summary>
        protected SPListItem AddItem(int id)
        {
            SPListItem newItem = new SPListItem { ID = id, ParentList = list };
            list.Items.Add(newItem);
            return newItem;
        }
    }
}
