// Stand-in for the video-management host's SDK (VideoOS.Platform), which cannot be had here.
// It holds only the members that the back end calls: a host log kept in memory so that a test or
// the example can read it, the audit log client, the resource culture and the image viewer add-on
// whose state the host's part sets.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VideoOS.Platform
{
    /// <summary>
    /// The host's environment: its master site and the log that the host writes.
    /// </summary>
    public class EnvironmentManager
    {
        private readonly List<string> _logLines = new List<string>();

        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        public Item MasterSite { get; } = new Item(null, Environment.MachineName);

        public void Log(bool isError, string source, string text)
        {
            lock (_logLines)
            {
                _logLines.Add(string.Format("{0} {1}: {2}", isError ? "Error" : "Info", source, text));
            }
        }

        /// <summary>
        /// A copy of every line written to the host's log so far.
        /// </summary>
        public string[] LogLines
        {
            get
            {
                lock (_logLines)
                {
                    return _logLines.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// A configuration item of the host, named and placed under its site.
    /// </summary>
    public class Item
    {
        public Item(Item site, string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Kinds of configuration items.
    /// </summary>
    public static class Kind
    {
        public static readonly Guid Server = new Guid("2a6c9f0e-5b1d-4c3e-9a7f-0d8e1b2c3f40");
    }
}

namespace VideoOS.Platform.Resources
{
    /// <summary>
    /// The host's shared string resources.
    /// </summary>
    public static class Strings
    {
        public static CultureInfo Culture { get; set; }
    }
}

namespace VideoOS.Platform.Client
{
    /// <summary>
    /// An image viewer of the host's client; the host's part sets its mode and playback time.
    /// </summary>
    public class ImageViewerAddOn
    {
        public bool InLiveMode { get; set; }

        public DateTime PlaybackImageDateTime { get; set; }
    }
}

namespace VideoOS.Platform.Log
{
    /// <summary>
    /// One message text of a log dictionary; {key} marks a place for a text value.
    /// </summary>
    public class LogMessage
    {
        public string Id { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }
        public string Group { get; set; }
        public string Severity { get; set; }
        public string Status { get; set; }
        public Guid RelatedObjectKind { get; set; }
    }

    /// <summary>
    /// The messages of one application and component, in one culture.
    /// </summary>
    public class LogMessageDictionary
    {
        public LogMessageDictionary(string culture, string messageVersion, string application, string component, Dictionary<string, LogMessage> dictionary, string domainId)
        {
            Application = application;
            Component = component;
            Dictionary = dictionary;
        }

        public string Application { get; }
        public string Component { get; }
        public Dictionary<string, LogMessage> Dictionary { get; }
    }

    /// <summary>
    /// Keeps the registered message dictionaries and writes audit entries to the host's log.
    /// </summary>
    public class LogClient
    {
        private readonly Dictionary<string, LogMessageDictionary> _dictionaries = new Dictionary<string, LogMessageDictionary>();

        public static LogClient Instance { get; } = new LogClient();

        public void RegisterDictionary(LogMessageDictionary dictionary)
        {
            lock (_dictionaries)
            {
                _dictionaries[dictionary.Application + "/" + dictionary.Component] = dictionary;
            }
        }

        /// <summary>
        /// Fills the registered message with the text values and writes it, with the item's name and
        /// the result; an unregistered application, component or message id throws
        /// KeyNotFoundException.
        /// </summary>
        public void AuditEntry(string application, string component, string messageId, Item item, Dictionary<string, string> texts, string result)
        {
            LogMessage message;
            lock (_dictionaries)
            {
                message = _dictionaries[application + "/" + component].Dictionary[messageId];
            }

            string text = message.Message;
            foreach (KeyValuePair<string, string> kv in texts)
            {
                text = text.Replace("{" + kv.Key + "}", kv.Value);
            }

            EnvironmentManager.Instance.Log(false, application + " " + component, string.Format("Audit {0} {1}: {2}, item:{3}, result:{4}", message.Group, message.Id, text, item.Name, result));
        }
    }
}
