/*
 * Runs the delayed-camera set through add, update and time-based removal. It then drives each
 * metadata playback manager once against gateway events put in by hand, and prints what its first
 * refresh recorded. Main does the camera part and then calls the two Show methods in turn. Each
 * Show method builds its own gateway wrapper and fills it with events. It maps a fresh viewer id
 * both to a metadata info and to an image viewer whose playback time is Playback, then hands start
 * and stop to RunFirstRefresh. The info objects receive the results and are read only after Stop
 * has been called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FenriTix.Background;
using VideoOS.Platform.Client;

namespace FenriTix.Background.Example
{
    /// <summary>
    /// Plays the host's part: tracks a few delayed cameras, then puts analytics events into each
    /// gateway stand-in, shows a playback viewer to each manager and prints what it recorded.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// UTC kind means the gateway's time filter, which compares in universal time, sees the
        /// value unchanged. Stamps turned to local time by Utils.GetLocalTimeFromTs can print off
        /// 12:00 by the machine's zone offset.
        /// </summary>
        private static readonly DateTime Playback = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);

        public static void Main()
        {
            DelayedCameras cameras = new DelayedCameras();
            Guid entrance = Guid.NewGuid();
            Guid lobby = Guid.NewGuid();
            Guid parking = Guid.NewGuid();
            cameras.Add(entrance, Playback);
            cameras.Add(lobby, Playback.AddMinutes(5));
            cameras.Add(parking, Playback.AddMinutes(10));
            // Moves entrance from the playback time to 15 minutes after it, so the removal below
            // no longer reaches it.
            cameras.UpdateTime(entrance, Playback.AddMinutes(15));
            // As DelayedCamerasTests shows, entries at or before the time are dropped: lobby (+5
            // min) goes, while entrance (+15) and parking (+10) stay, so this prints a count of 2
            // with True, False, True.
            cameras.RemoveByTime(Playback.AddMinutes(5));
            Console.WriteLine("Delayed cameras after RemoveByTime(+5 min): {0}; entrance {1}, lobby {2}, parking {3}", cameras.Count, cameras.Contains(entrance), cameras.Contains(lobby), cameras.Contains(parking));

            ShowPlaybackManager();
            ShowPlayback42Manager();
        }

        /// <summary>
        /// Sensor 5 has events 5 s before and 20 s after the playback time, and one a minute later;
        /// sensor 6 has one at the playback time. Only sensor 5's first two are in the window.
        /// </summary>
        private static void ShowPlaybackManager()
        {
            WSManagerMIP.ViGatewayWrapper wrapper = new WSManagerMIP.ViGatewayWrapper();
            uint eventId = 1;
            // Each pair is a sensor and an offset in seconds from Playback; eventId numbers the
            // events 1 to 4, and their objects become 101 to 104.
            foreach (var (sensorId, offset) in new[] { (5u, -5), (5u, 20), (5u, 60), (6u, 0) })
            {
                // Value is on a whole second and the 500 ms sit in MilliSeconds;
                // Utils.GetLocalTimeFromTs adds them, so the -5 s event is stamped 11:59:55.500
                // UTC.
                WSManagerMIP.ViGateway.Time time = new WSManagerMIP.ViGateway.Time { Value = Playback.AddSeconds(offset), MilliSeconds = 500 };
                // The box scales with the event id so the printed lines tell the objects apart,
                // e.g. event 2 gives top 0.2 and bottom 0.4.
                WSManagerMIP.ViGateway.QueryResultObject resultObject = new WSManagerMIP.ViGateway.QueryResultObject
                {
                    ObjectId = 100 + eventId,
                    ObjectBirthTime = time,
                    ObjectDeathTime = time,
                    ObjectInstances = new[] { new WSManagerMIP.ViGateway.QueryResultObjectInstance { BoundingBox = new WSManagerMIP.ViGateway.Box { Top = 0.1 * eventId, Bottom = 0.2 * eventId, Left = 0.3, Right = 0.4 }, Timestamp = time } }
                };
                // The store keys metadata by event Id, so a repeated id would replace the earlier
                // event's metadata; the increment below keeps the ids distinct.
                wrapper.WSViGateway.AddEvent(new WSManagerMIP.ViGateway.Event { Id = eventId, SensorId = sensorId, EventTime = time.Value }, new WSManagerMIP.ViGateway.QueryResultEvent { Objects = new[] { resultObject } });
                eventId++;
            }

            Guid viewerId = Guid.NewGuid();
            // SensorId 5 selects the events to record; sensor 6's event at the playback time is
            // there to be left out.
            MetadataInfo info = new MetadataInfo { SensorId = 5 };
            // The info dictionary and ImageViewerMapping are both keyed by viewerId, and the same
            // id in both ties this viewer's playback time to the info that receives the records.
            MetadataPlaybackManager manager = new MetadataPlaybackManager(new Dictionary<Guid, MetadataInfo> { { viewerId, info } }) { ViGatewayWrapper = wrapper };
            manager.ImageViewerMapping.Add(viewerId, new ImageViewerAddOn { PlaybackImageDateTime = Playback });
            // The count handed in is what the wait polls, so the wait ends once any instance of
            // sensor 5 is recorded.
            RunFirstRefresh(manager.Start, manager.Stop, () => info.RecordedMetadataList.Count);

            Console.WriteLine("WSManagerMIP: recorded from {0:HH:mm:ss.fff} to {1:HH:mm:ss.fff}", info.RecordedMetadataStartTime, info.RecordedMetadataEndTime);
            foreach (QueryResultObjectInstanceWithId instance in info.RecordedMetadataList)
            {
                Console.WriteLine("  object {0}: top {1}, bottom {2}, left {3}, right {4}", instance.ObjectId, instance.BoundingBox.Top, instance.BoundingBox.Bottom, instance.BoundingBox.Left, instance.BoundingBox.Right);
            }
        }

        /// <summary>
        /// One event of sensor 7 holds two VIObject_Data fragments; an event of sensor 8 holds one.
        /// </summary>
        private static void ShowPlayback42Manager()
        {
            // {0} gives the stamp in whole seconds, {1} the milliseconds, {2} both the object's ID
            // and the digit after "0." in Left, and {3} the colour.
            const string fragment = "<VIObject_Data xmlns=\"http://www.aspectusvi.com/XML_Object_Data\"><TimeStamp>{0:yyyy-MM-ddTHH:mm:ssZ}</TimeStamp><MilliSeconds>{1}</MilliSeconds>"
                + "<VIObject_Instance><Bounding_Box><Top>0.25</Top><Bottom>0.5</Bottom><Left>0.{2}</Left><Right>0.75</Right></Bounding_Box>"
                + "<ID>{2}</ID><ColorARGB>{3}</ColorARGB><HistoryPath><Point><X>0.1</X><Y>0.2</Y></Point></HistoryPath></VIObject_Instance></VIObject_Data>";
            WSManager42.ViGatewayWrapper wrapper = new WSManager42.ViGatewayWrapper();
            // Sensor 7's event joins two fragments into one text: object 1 at the playback time
            // plus 40 ms with left 0.1, and object 2 one second later plus 960 ms with left 0.2.
            wrapper.WSViGateway.AddEvent(new WSManager42.ViGateway.Event { Id = 1, SensorId = 7, EventTime = Playback },
                new WSManager42.ViGateway.EventMetadata { Metadata = string.Format(fragment, Playback, 40, 1, 0xFF00FF00) + string.Format(fragment, Playback.AddSeconds(1), 960, 2, 0xFFFF0000) });
            // Sensor 8's single object 3 has the same time, so only the sensor filter keeps it out
            // of info's list.
            wrapper.WSViGateway.AddEvent(new WSManager42.ViGateway.Event { Id = 2, SensorId = 8, EventTime = Playback },
                new WSManager42.ViGateway.EventMetadata { Metadata = string.Format(fragment, Playback, 0, 3, 0xFF0000FF) });

            Guid viewerId = Guid.NewGuid();
            MetadataInfo42 info = new MetadataInfo42 { SensorId = 7 };
            MetadataPlayback42Manager manager = new MetadataPlayback42Manager(new Dictionary<Guid, MetadataInfo42> { { viewerId, info } }) { ViGatewayWrapper = wrapper };
            manager.ImageViewerMapping.Add(viewerId, new ImageViewerAddOn { PlaybackImageDateTime = Playback });
            RunFirstRefresh(manager.Start, manager.Stop, () => info.RecordedMetadataList.Count);

            Console.WriteLine("WSManager42:");
            foreach (QueryResultObject42InstanceWithId instance in info.RecordedMetadataList)
            {
                // Colour prints as eight hex digits, so 0xFF00FF00 reads FF00FF00; each fragment
                // above carries one history point, so the count printed is 1.
                Console.WriteLine("  object {0}: colour {1:X8}, time {2:HH:mm:ss.fff}, top {3}, bottom {4}, left {5}, right {6}, history points {7}", instance.ObjectId, instance.Color, instance.Timestamp.Value, instance.BoundingBox.Top, instance.BoundingBox.Bottom, instance.BoundingBox.Left, instance.BoundingBox.Right, instance.History.Length);
            }
        }

        /// <summary>
        /// Starts a manager, waits until its first refresh has recorded something (10 s at most)
        /// and a moment more for that refresh to finish, then stops it.
        /// </summary>
        private static void RunFirstRefresh(Action start, Action stop, Func<int> recordedCount)
        {
            start();
            // At most 200 polls of 50 ms, about 10 s; the loop stops early as soon as the count is
            // above zero.
            for (int i = 0; i < 200 && recordedCount() == 0; i++)
            {
                Thread.Sleep(50);
            }
            // A count above zero can come before the refresh has added the rest of its instances;
            // this pause lets them arrive before Stop.
            Thread.Sleep(300);
            stop();
        }
    }
}
