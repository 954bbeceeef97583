/*
 * Registers two en-US audit message templates with the platform log client and writes audit
 * entries that pick one of them by the enabled flag. RegisterMyMessages supplies the templates
 * whose ids AuditLogSiteAnalytics later passes. AuditLogSiteAnalytics fills their {h1}, {s1} and
 * {u1} placeholders from a text dictionary.
 */
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Log;
using VideoOS.Platform.Resources;

namespace FenriTix.Background
{
    internal class LogResourceHandler
    {
        private const string _myApplication = "savVi";
        private const string _myComponent = "savVi Log";
        private const string _enableAnalyticsId = "EnableAnalytics";
        private const string _disableAnalyticsId = "DisableAnalytics";

        internal static void RegisterMyMessages()
        {
            // The templates are registered under message version 5.2 and domain AccessControl,
            // with the same application and component strings that AuditEntry passes later.
            LogMessageDictionary myMessageDictionary = new LogMessageDictionary(
             "en-US", //string culture,
             "5.2", //string messageVersion,
             _myApplication,//string application,
             _myComponent,//string component,
             BuildDictionary("en-US"), //Dictionary<string, LogMessage> dictionary
             "AccessControl" //string domainId
            );
            LogClient.Instance.RegisterDictionary(myMessageDictionary);
        }

        private static Dictionary<string, LogMessage> BuildDictionary(string culture)
        {
            Dictionary<string, LogMessage> dict = new Dictionary<string, LogMessage>();
            Strings.Culture = new System.Globalization.CultureInfo(culture);

            dict.Add(_enableAnalyticsId, new LogMessage
            {
                Id = _enableAnalyticsId,
                Category = "UserActions",
                Message = "Enable site analytics, site:{s1}, user:{u1}",
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server

            });

            dict.Add(_disableAnalyticsId, new LogMessage
            {
                Id = _disableAnalyticsId,
                Category = "UserActions",
                Message = "Disable site analytics ({h1} hour/s), site:{s1}, user:{u1}",
                Group = "Audit",
                Severity = "Info",
                Status = "StatusQuo",
                RelatedObjectKind = Kind.Server

            });
            return dict;
        }


        internal static void AuditLogSiteAnalytics(bool granted, string siteName, bool enabled, int hours, string userSID)
        {
            Dictionary<string, string> textDictionary = new Dictionary<string, string>();
            // These keys match the template placeholders. The enable template has no {h1}, so
            // hours only shows when disabling: hours 4 and site North give "Disable site analytics
            // (4 hour/s), site:North, user:…".
            textDictionary["h1"] = hours.ToString();
            textDictionary["s1"] = siteName;
            textDictionary["u1"] = userSID;

            string messageId = enabled ? _enableAnalyticsId : _disableAnalyticsId;

            // The related item carries the master site's FQID, with siteName as its name.
            Item item = new Item(EnvironmentManager.Instance.MasterSite, siteName);
            LogClient.Instance.AuditEntry(
                _myApplication,
                _myComponent,
                messageId,
                item,
                textDictionary,
                granted ? "Granted" : "Denied");
        }

    }
}
