/*
 * Polls a video gateway every two seconds to refill recorded metadata for windows in playback.
 * Each tick copies the shared window and image-viewer maps under their locks. For each viewer not
 * in live mode that has a matching MetadataInfo42, it queries events for that sensor from 10 s
 * before to 30 s after the playback time. It then fetches each event's metadata, parses its XML
 * chunks and appends the object instances to RecordedMetadataList. Ticks do nothing until
 * ViGatewayWrapper is set or while ShowPlaybackOverlay is false, and only one tick's work runs at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using System.Xml.Linq;
using System.Xml.Serialization;
using FenriTix.Common;

using FenriTix.Integration;
using VideoOS.Platform;
using VideoOS.Platform.Client;

namespace FenriTix.Background
{
    public class MetadataPlayback42Manager
    {
        /// <summary>
        /// Keyed by the same Guids as the viewer map. The constructor replaces this initial
        /// instance with the caller's dictionary, and the tick locks on that dictionary object
        /// while copying it.
        /// </summary>
        private Dictionary<Guid, MetadataInfo42> _openWindowMapping = new Dictionary<Guid, MetadataInfo42>();
        /// <summary>
        /// Viewers are reached through ImageViewerMapping; each tick skips a viewer whose Guid has
        /// no window entry.
        /// </summary>
        private Dictionary<Guid, VideoOS.Platform.Client.ImageViewerAddOn> _activeImageViewerMapping = new Dictionary<Guid, VideoOS.Platform.Client.ImageViewerAddOn>();
        private Timer _timer;
        private readonly object _timerCallbackLock = new object();
        /// <summary>
        /// Set to true by the constructor; while it is false, every tick returns before touching
        /// the gateway.
        /// </summary>
        private bool _showPlaybackOverlay;
        private WSManager42.ViGatewayWrapper _viGatewayWrapper;
        public bool ShowPlaybackOverlay { get => _showPlaybackOverlay; set => _showPlaybackOverlay = value; }
        public WSManager42.ViGatewayWrapper ViGatewayWrapper { get => _viGatewayWrapper; set => _viGatewayWrapper = value; }

        public MetadataPlayback42Manager(Dictionary<Guid, MetadataInfo42> map)
        {
            _openWindowMapping = map;
            ShowPlaybackOverlay = true;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so a tick that comes
            // while a slow gateway call still runs is skipped; callbacks never overlap.
            _timer = new Timer(2000);
            // The timer is created stopped and only fires after Start. With the default AutoReset
            // it then repeats every 2000 ms.
            _timer.Elapsed += new ElapsedEventHandler(SkipTickWhileRunning);
        }

        /// <summary>
        /// Returns the live dictionary rather than a copy. The tick locks on this same object while
        /// copying it, so changes made under that lock don't race the copy.
        /// </summary>
        public Dictionary<Guid, ImageViewerAddOn> ImageViewerMapping { get { return _activeImageViewerMapping; } }

        public void Start()
        {
            EnvironmentManager.Instance.Log(false, "savVi-MIP MetadataPlayback42Manager", "Starting...");
            _timer.Start();
        }

        public void Stop()
        {
            EnvironmentManager.Instance.Log(false, "savVi-MIP MetadataPlayback42Manager", "Stopping...");

            // Stop only prevents new ticks; a callback already running still finishes its gateway
            // calls.
            _timer.Stop();
        }

        /// <summary>
        /// Runs TimerCallback unless the previous tick's callback is still at work, so two ticks
        /// never clear and fill the same metadata lists and time ranges at once.
        /// </summary>
        private void SkipTickWhileRunning(Object sender, ElapsedEventArgs e)
        {
            // TryEnter without a timeout fails at once if another tick holds the lock, so this
            // tick is dropped rather than queued.
            if (!System.Threading.Monitor.TryEnter(_timerCallbackLock))
                return;
            try
            {
                TimerCallback(sender, e);
            }
            finally
            {
                // Released in finally so an exception from the callback does not leave the lock
                // held, which would make every later tick skip.
                System.Threading.Monitor.Exit(_timerCallbackLock);
            }
        }

        private void TimerCallback(Object sender, ElapsedEventArgs e)
        {
            // With no gateway connection nothing can be queried, so the tick does nothing.
            if (_viGatewayWrapper == null) return;
            if (!_showPlaybackOverlay) return;

            // The loop runs over snapshots instead of the shared maps. This lets the slow web
            // calls run without holding their locks, and changes made meanwhile cannot invalidate
            // the enumerators.
            Dictionary<Guid, MetadataInfo42> openWindowMappingTMP = new Dictionary<Guid, MetadataInfo42>();
            lock (_openWindowMapping)
            {
                foreach (var kv in _openWindowMapping)
                    openWindowMappingTMP.Add(kv.Key, kv.Value);
            }

            Dictionary<Guid, ImageViewerAddOn> activeImageViewerMappingTMP = new Dictionary<Guid, ImageViewerAddOn>();
            lock (_activeImageViewerMapping)
            {
                foreach (var kv in _activeImageViewerMapping)
                    activeImageViewerMappingTMP.Add(kv.Key, kv.Value);
            }

            // Viewer entries drive the loop, and each viewer's window is looked up in the window
            // snapshot by the same Guid.
            foreach (KeyValuePair<Guid, ImageViewerAddOn> kv in activeImageViewerMappingTMP)
            {
                MetadataInfo42 metadataInfo;
                if (!openWindowMappingTMP.TryGetValue(kv.Key, out metadataInfo))
                    continue;

                ImageViewerAddOn imageViewer = kv.Value;
                // Live viewers get no recorded overlay data; only playback positions are queried.
                if (imageViewer.InLiveMode)
                    continue;

                // Request new data if the playback time is outside the available data or no data was requested in the last 5 seconds
                if (imageViewer.PlaybackImageDateTime.ToUniversalTime() < metadataInfo.RecordedMetadataStartTime.ToUniversalTime() || imageViewer.PlaybackImageDateTime.ToUniversalTime() > metadataInfo.RecordedMetadataEndTime.ToUniversalTime() || (DateTime.Now.ToUniversalTime() - metadataInfo.LastEventRequestTime.ToUniversalTime()).TotalSeconds > 5)
                {
                    // Example: a playback time of 12:00:00 queries from 11:59:50 to 12:00:30.
                    DateTime startTime = imageViewer.PlaybackImageDateTime.Subtract(new TimeSpan(0, 0, 10));
                    DateTime endTime = imageViewer.PlaybackImageDateTime.Add(new TimeSpan(0, 0, 30));
                    // Stamped before the query, so a failing gateway is retried only after another
                    // five seconds and not on every tick.
                    metadataInfo.LastEventRequestTime = DateTime.Now;

                    ViManagement.Utils.EventQueryParameters parameters = new ViManagement.Utils.EventQueryParameters();
                    // Only the sensor and the two time bounds are set here; the other query
                    // parameters keep whatever the new object holds.
                    parameters.SensorId = metadataInfo.SensorId;
                    parameters.StartTime = startTime.ToLocalTime();
                    parameters.EndTime = endTime.ToLocalTime();

                    // The range is the queried window, so only a tick after 5 s, or playback
                    // leaving the window, triggers a new query.
                    metadataInfo.RecordedMetadataStartTime = startTime.ToLocalTime();
                    metadataInfo.RecordedMetadataEndTime = endTime.ToLocalTime();
                    // Cleared before the query, so a failed query leaves an empty list rather than
                    // boxes from the previous position.
                    metadataInfo.RecordedMetadataList.Clear();
                    WSManager42.ViGateway.EventPage[] analyticEvents = GetAnalyticEvents(parameters);
                    // Null means the call threw and was logged. The window keeps the new range and
                    // an empty list until the next retry.
                    if (analyticEvents == null) continue;

                    foreach (WSManager42.ViGateway.EventPage eventPage in analyticEvents)
                    {
                        foreach (WSManager42.ViGateway.Event analyticEvent in eventPage.Events)
                        {
                            // Makes one gateway call per event. Null means that call failed, and
                            // only this event is skipped.
                            WSManager42.ViGateway.EventMetadata[] data = GetEventMetadata(analyticEvent.Id);
                            if (data == null)
                            {
                                continue;
                            }


                            foreach (WSManager42.ViGateway.EventMetadata item in data)
                            {
                                // Events whose metadata text is null or empty add nothing.
                                if (string.IsNullOrEmpty(item.Metadata))
                                {
                                    continue;
                                }

                                string xmlData = string.Format("<root>{0}</root>", item.Metadata);
                                // Load the XML data composed of several VIObject_Data objects (multiple roots are not possible in an XML doc)
                                XDocument xDoc = XDocument.Parse(xmlData);
                                // Create one XmlSerializer
                                XmlSerializer deserializer = new XmlSerializer(typeof(VIObject_Data));
                                // It will only accept a Stream, so create one for each chunk
                                UTF8Encoding encoding = new UTF8Encoding();

                                XNamespace xmlns = "http://www.aspectusvi.com/XML_Object_Data";
                                // Picks only VIObject_Data elements in this namespace, at any
                                // depth; elements in other namespaces are ignored.
                                var chunks = xDoc.Descendants(xmlns + "VIObject_Data");
                                foreach (var chunk in chunks)
                                {
                                    // Each chunk is deserialized inside its own try, so one
                                    // malformed chunk is logged and the remaining chunks still
                                    // load.
                                    try
                                    {
                                        using (var memStream = new System.IO.MemoryStream(encoding.GetBytes(chunk.ToString())))
                                        {
                                            // The stream will be disposed when
                                            // we exit the using block
                                            VIObject_Data viobj = (VIObject_Data)deserializer.Deserialize(memStream);
                                            if (viobj == null)
                                            {
                                                continue;
                                            }

                                            // A chunk with no instances adds nothing, and continue
                                            // inside the using block still disposes the stream.
                                            if (viobj.VIObject_Instance == null || viobj.VIObject_Instance.Length == 0)
                                            {
                                                continue;
                                            }

                                            foreach (var objectInstance in viobj.VIObject_Instance)
                                            {
                                                // Each instance becomes one list entry holding its
                                                // box edges, id, ColorARGB value and history path.
                                                QueryResultObject42InstanceWithId metadataItem = new QueryResultObject42InstanceWithId();
                                                metadataItem.BoundingBox = new WSManager42.ViGateway.Box();
                                                metadataItem.BoundingBox.Top = objectInstance.Bounding_Box.Top;
                                                metadataItem.BoundingBox.Bottom = objectInstance.Bounding_Box.Bottom;
                                                metadataItem.BoundingBox.Left = objectInstance.Bounding_Box.Left;
                                                metadataItem.BoundingBox.Right = objectInstance.Bounding_Box.Right;
                                                // The timestamp comes from the enclosing
                                                // VIObject_Data, so all instances of one chunk share
                                                // it; its milliseconds are copied into MilliSeconds.
                                                DateTime dt = Utils.GetLocalTimeFromTs(viobj);
                                                metadataItem.Timestamp = new WSManager42.ViGateway.Time();
                                                metadataItem.Timestamp.Value = dt;
                                                metadataItem.Timestamp.MilliSeconds = (uint)dt.Millisecond;
                                                metadataItem.ObjectId = objectInstance.ID;
                                                metadataItem.Color = objectInstance.ColorARGB;
                                                metadataItem.History = objectInstance.HistoryPath;
                                                metadataInfo.RecordedMetadataList.Add(metadataItem);
                                            }
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        // Only the exception message is logged, not the stack
                                        // trace, and the loop then moves on to the next chunk.
                                        EnvironmentManager.Instance.Log(true, "videoGatewayManager__MetaDataLatest", "Exception while Deserialize MetaData");
                                        EnvironmentManager.Instance.Log(true, "videoGatewayManager__MetaDataLatest", exception.Message);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get all the analytics events matching the queryParameters.
        /// </summary>
        /// <param name="parameters">Query parameters</param>
        public WSManager42.ViGateway.EventPage[] GetAnalyticEvents(ViManagement.Utils.EventQueryParameters parameters)
        {

            try
            {
                bool siteIdSpecified = parameters.SiteId.HasValue;
                bool sensorIdSpecified = parameters.SensorId.HasValue;
                bool startTimeSpecified = parameters.StartTime.HasValue;
                bool endTimeSpecified = parameters.StartTime.HasValue;
                WSManager42.ViGateway.EventPage[] eventPages;
                // Results come back through the out parameter. The literal arguments between the
                // named ones are the same for every query.
                ViGatewayWrapper.WSViGateway.EventGetFilteredPages(WSManager42.ViGateway.EventPageOrder.Ascending, parameters.Sort,
                                                  parameters.SiteId, siteIdSpecified, parameters.SensorId, sensorIdSpecified, 1, true, null, true,
                                                  parameters.StartTime, startTimeSpecified, parameters.EndTime, endTimeSpecified, 0,
                                                  true, null, false, null, parameters.StartPage, parameters.EndPage, parameters.NumberEventsPerPage, out eventPages);
                return eventPages;

            }
            catch (Exception exception)
            {
                EnvironmentManager.Instance.Log(true, "savVi-MIP MetadataPlayback42Manager", "Exception while getting events using Web Service:");
                EnvironmentManager.Instance.Log(true, "savVi-MIP MetadataPlayback42Manager", exception.ToString());
            }

            // Null tells the tick the query failed, so it skips that window until its next
            // request.
            return null;
        }

        /// <summary>
        /// Get the eventMetadata for a particular event.
        /// </summary>
        public WSManager42.ViGateway.EventMetadata[] GetEventMetadata(UInt32 eventid)
        {
            try
            {
                // Requests metadata for a single-element id array and returns the service's result
                // as it comes.
                return ViGatewayWrapper.WSViGateway.EventGetMetadata(new UInt32[] { eventid });
            }
            catch (Exception exception)
            {
                EnvironmentManager.Instance.Log(true, "savVi-MIP MetadataPlaybackManager", "Exception while getting event metadata using Web Service:");
                EnvironmentManager.Instance.Log(true, "savVi-MIP MetadataPlaybackManager", exception.ToString());
            }

            // Returns null on failure, after logging the exception.
            return null;
        }
    }
}
