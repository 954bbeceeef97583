/*
 * Polls a video gateway every two seconds to refill recorded metadata for windows in playback.
 * Each tick snapshots the shared window and viewer maps. For each non-live viewer with a matching
 * MetadataInfo, it queries that sensor's events from 10 s before to 30 s after the playback time.
 * It then fetches each event's structured result objects and appends their instances to
 * RecordedMetadataList. The covered range starts as the playback instant and widens to the
 * earliest birth time and latest death time of the returned objects. Ticks do nothing until
 * ViGatewayWrapper is set or while ShowPlaybackOverlay is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Xml.Serialization;
using FenriTix.Common;

using FenriTix.Integration;
using VideoOS.Platform;
using VideoOS.Platform.Client;

namespace FenriTix.Background
{
    public class MetadataPlaybackManager
    {
        /// <summary>
        /// Keyed by the same Guids as the viewer map. The constructor replaces it with the caller's
        /// dictionary, and the tick locks on that object while copying it.
        /// </summary>
        private Dictionary<Guid, MetadataInfo> _openWindowMapping = new Dictionary<Guid, MetadataInfo>();
        private Dictionary<Guid, VideoOS.Platform.Client.ImageViewerAddOn> _activeImageViewerMapping = new Dictionary<Guid, VideoOS.Platform.Client.ImageViewerAddOn>();
        private Timer _timer;
        private readonly object _timerCallbackLock = new object();
        private bool _showPlaybackOverlay;
        private WSManagerMIP.ViGatewayWrapper _viGatewayWrapper;
        public bool ShowPlaybackOverlay { get => _showPlaybackOverlay; set => _showPlaybackOverlay = value; }
        public WSManagerMIP.ViGatewayWrapper ViGatewayWrapper { get => _viGatewayWrapper; set => _viGatewayWrapper = value; }

        public MetadataPlaybackManager(Dictionary<Guid, MetadataInfo> map)
        {
            _openWindowMapping = map;
            ShowPlaybackOverlay = true;
            // Created stopped; Start begins the 2000 ms ticks, and SkipTickWhileRunning keeps them
            // from overlapping.
            _timer = new Timer(2000);
            _timer.Elapsed += new ElapsedEventHandler(SkipTickWhileRunning);
        }

        /// <summary>
        /// Returns the live dictionary, not a copy; the tick copies it under a lock on this same
        /// object.
        /// </summary>
        public Dictionary<Guid, ImageViewerAddOn> ImageViewerMapping { get { return _activeImageViewerMapping; } }

        public void Start()
        {
            EnvironmentManager.Instance.Log(false, "savVi-MIP MetadataPlaybackManager", "Starting...");
            _timer.Start();
        }

        public void Stop()
        {
            EnvironmentManager.Instance.Log(false, "savVi-MIP MetadataPlaybackManager", "Stopping...");

            // Stop only prevents new ticks; a tick already running still finishes.
            _timer.Stop();
        }

        /// <summary>
        /// Runs TimerCallback unless the previous tick's callback is still at work, so two ticks
        /// never clear and fill the same metadata lists and time ranges at once.
        /// </summary>
        private void SkipTickWhileRunning(Object sender, ElapsedEventArgs e)
        {
            // A tick that finds the lock held returns at once, so slow gateway calls cause dropped
            // ticks rather than a queue.
            if (!System.Threading.Monitor.TryEnter(_timerCallbackLock))
                return;
            try
            {
                TimerCallback(sender, e);
            }
            finally
            {
                // Released in finally, so an exception from the callback cannot leave every later
                // tick skipped.
                System.Threading.Monitor.Exit(_timerCallbackLock);
            }
        }

        private void TimerCallback(Object sender, ElapsedEventArgs e)
        {
            if (_viGatewayWrapper == null) return;
            if (!_showPlaybackOverlay) return;

            // Copied under the locks so the web calls run on snapshots without holding those
            // locks.
            Dictionary<Guid, MetadataInfo> openWindowMappingTMP = new Dictionary<Guid, MetadataInfo>();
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

            foreach (KeyValuePair<Guid, ImageViewerAddOn> kv in activeImageViewerMappingTMP)
            {
                MetadataInfo metadataInfo;
                if (!openWindowMappingTMP.TryGetValue(kv.Key, out metadataInfo))
                    continue;

                ImageViewerAddOn imageViewer = kv.Value;
                // Live viewers are skipped, because recorded metadata is only fetched for
                // playback.
                if (imageViewer.InLiveMode)
                    continue;

                // Request new data if the playback time is outside the available data or no data was requested in the last 5 seconds
                if (imageViewer.PlaybackImageDateTime.ToUniversalTime() < metadataInfo.RecordedMetadataStartTime.ToUniversalTime() || imageViewer.PlaybackImageDateTime.ToUniversalTime() > metadataInfo.RecordedMetadataEndTime.ToUniversalTime() || (DateTime.Now.ToUniversalTime() - metadataInfo.LastEventRequestTime.ToUniversalTime()).TotalSeconds > 5)
                {
                    // Example: a playback time of 12:00:00 queries events from 11:59:50 to
                    // 12:00:30.
                    DateTime startTime = imageViewer.PlaybackImageDateTime.Subtract(new TimeSpan(0, 0, 10));
                    DateTime endTime = imageViewer.PlaybackImageDateTime.Add(new TimeSpan(0, 0, 30));
                    // Stamped before the query, so a failing gateway is retried after five
                    // seconds.
                    metadataInfo.LastEventRequestTime = DateTime.Now;

                    ViManagement.Utils.EventQueryParameters parameters = new ViManagement.Utils.EventQueryParameters();
                    parameters.SensorId = metadataInfo.SensorId;
                    parameters.StartTime = startTime.ToLocalTime();
                    parameters.EndTime = endTime.ToLocalTime();

                    // The range collapses to the playback instant and is widened below by object
                    // lifetimes. If no objects come back, playback moving past that instant makes
                    // the next tick query again.
                    metadataInfo.RecordedMetadataStartTime = imageViewer.PlaybackImageDateTime.ToLocalTime();
                    metadataInfo.RecordedMetadataEndTime = imageViewer.PlaybackImageDateTime.ToLocalTime();
                    // Cleared first, so a failed query leaves no boxes from the previous position.
                    metadataInfo.RecordedMetadataList.Clear();
                    WSManagerMIP.ViGateway.EventPage[] analyticEvents = GetAnalyticEvents(parameters);
                    if (analyticEvents == null) continue;

                    foreach (WSManagerMIP.ViGateway.EventPage eventPage in analyticEvents)
                    {
                        foreach (WSManagerMIP.ViGateway.Event analyticEvent in eventPage.Events)
                        {
                            // Makes one gateway call per event. Null means that call failed, and
                            // only this event is skipped.
                            WSManagerMIP.ViGateway.QueryResultEvent[] data = GetEventMetadata(analyticEvent.Id);
                            if (data == null)
                            {
                                continue;
                            }

                            foreach (WSManagerMIP.ViGateway.QueryResultEvent resultEvent in data)
                            {
                                if (resultEvent.Objects == null)
                                    continue;

                                foreach (WSManagerMIP.ViGateway.QueryResultObject resultObject in resultEvent.Objects)
                                {
                                    // Null objects, or objects without instances, add nothing and
                                    // don't widen the range.
                                    if (resultObject == null || resultObject.ObjectInstances == null)
                                        continue;

                                    // Each instance keeps its own box and timestamp and takes the
                                    // id of its owning object.
                                    foreach (WSManagerMIP.ViGateway.QueryResultObjectInstance objectInstance in resultObject.ObjectInstances.ToList())
                                    {
                                        QueryResultObjectInstanceWithId instance = new QueryResultObjectInstanceWithId();
                                        instance.BoundingBox = objectInstance.BoundingBox;
                                        instance.Timestamp = objectInstance.Timestamp;
                                        instance.ObjectId = resultObject.ObjectId;
                                        metadataInfo.RecordedMetadataList.Add(instance);
                                    }
                                    // Birth and death times are built from seconds plus
                                    // milliseconds and compared with the range in local time.
                                    DateTime objectBirthTime = Utils.GetLocalTimeFromTs(resultObject.ObjectBirthTime.Value, resultObject.ObjectBirthTime.MilliSeconds).ToLocalTime();
                                    DateTime objectDeathTime = Utils.GetLocalTimeFromTs(resultObject.ObjectDeathTime.Value, resultObject.ObjectDeathTime.MilliSeconds).ToLocalTime();
                                    // Example: playback at 12:00:00 with one object born 11:59:55
                                    // and dead 12:00:20 gives a range of 11:59:55 to 12:00:20. No
                                    // new query is made until playback leaves that range or five
                                    // seconds pass.
                                    if (objectBirthTime < metadataInfo.RecordedMetadataStartTime) metadataInfo.RecordedMetadataStartTime = objectBirthTime;
                                    if (objectDeathTime > metadataInfo.RecordedMetadataEndTime) metadataInfo.RecordedMetadataEndTime = objectDeathTime;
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
        public WSManagerMIP.ViGateway.EventPage[] GetAnalyticEvents(ViManagement.Utils.EventQueryParameters parameters)
        {

            try
            {
                bool siteIdSpecified = parameters.SiteId.HasValue;
                bool sensorIdSpecified = parameters.SensorId.HasValue;
                bool startTimeSpecified = parameters.StartTime.HasValue;
                bool endTimeSpecified = parameters.StartTime.HasValue;
                WSManagerMIP.ViGateway.EventPage[] eventPages;
                // Results arrive through the out parameter. Besides the sensor and time bounds,
                // the call passes the parameters' RulesGuids and paging values.
                ViGatewayWrapper.WSViGateway.EventGetFilteredPages(WSManagerMIP.ViGateway.EventPageOrder.Ascending, parameters.Sort,
                                                  parameters.SiteId, siteIdSpecified, parameters.SensorId, sensorIdSpecified, 1, true, null, true,
                                                  parameters.StartTime, startTimeSpecified, parameters.EndTime, endTimeSpecified, 0,
                                                  true, null, false, null, parameters.RulesGuids, parameters.StartPage, parameters.EndPage, parameters.NumberEventsPerPage, out eventPages);
                return eventPages;

            }
            catch (Exception exception)
            {
                EnvironmentManager.Instance.Log(true, "savVi-MIP MetadataPlaybackManager", "Exception while getting events using Web Service:");
                EnvironmentManager.Instance.Log(true, "savVi-MIP MetadataPlaybackManager", exception.ToString());
            }

            // Null makes the tick skip this window until its next request.
            return null;
        }

        /// <summary>
        /// Get the eventMetadata for a particular event.
        /// </summary>
        public WSManagerMIP.ViGateway.QueryResultEvent[] GetEventMetadata(UInt32 eventid)
        {
            try
            {
                // Returns the metadata for a single-event id array as the service gives it.
                return ViGatewayWrapper.WSViGateway.EventGetMetadata(new UInt32[] { eventid });
            }
            catch (Exception exception)
            {
                EnvironmentManager.Instance.Log(true, "savVi-MIP MetadataPlaybackManager", "Exception while getting event metadata using Web Service:");
                EnvironmentManager.Instance.Log(true, "savVi-MIP MetadataPlaybackManager", exception.ToString());
            }

            // Returns null after logging, and the tick then skips just that event.
            return null;
        }
    }
}
