/*
 * Checks how MetadataPlaybackManager fills MetadataInfo entries for playback viewers from events
 * seeded into a ViGatewayWrapper's gateway. Each test seeds events with AddEvent and pairs a
 * metadata entry with a viewer through Register. It then starts the manager, waits with Wait.Until
 * until the expected data has arrived, and stops the manager before asserting. The last test calls
 * the two gateway queries directly and inspects the log lines they leave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using WSManagerMIP.ViGateway;
using Xunit;

namespace FenriTix.Background.Tests
{
    public class MetadataPlaybackManagerTests
    {
        /// <summary>
        /// Fixed UTC instant that all event times and viewer playback times are offsets from; the
        /// asserts convert to local time because the manager reports local times.
        /// </summary>
        private static readonly DateTime Playback = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// An event of the sensor at the offset from the playback time, holding one object with
        /// one instance whose box top is the object id.
        /// </summary>
        private static void AddEvent(WSManagerMIP.ViGatewayWrapper wrapper, uint eventId, uint sensorId, int offsetSeconds, ulong objectId)
        {
            // Birth is one second before the event plus 250 ms and death one second after plus 750
            // ms, so an event at -9 s has its birth at -10 s 250 ms.
            QueryResultObject resultObject = new QueryResultObject
            {
                ObjectId = objectId,
                ObjectBirthTime = new Time { Value = Playback.AddSeconds(offsetSeconds - 1), MilliSeconds = 250 },
                ObjectDeathTime = new Time { Value = Playback.AddSeconds(offsetSeconds + 1), MilliSeconds = 750 },
                ObjectInstances = new[]
                {
                    new QueryResultObjectInstance { BoundingBox = new Box { Top = objectId }, Timestamp = new Time { Value = Playback.AddSeconds(offsetSeconds) } }
                }
            };
            wrapper.WSViGateway.AddEvent(new Event { Id = eventId, SensorId = sensorId, EventTime = Playback.AddSeconds(offsetSeconds) }, new QueryResultEvent { Objects = new[] { resultObject } });
        }

        /// <summary>
        /// Both dictionaries get the same new Guid, which is what pairs the metadata entry with its
        /// viewer; the sensor is always 5 and the playback image time is always Playback.
        /// </summary>
        private static MetadataInfo Register(MetadataPlaybackManager manager, Dictionary<Guid, MetadataInfo> map, bool inLiveMode)
        {
            Guid viewerId = Guid.NewGuid();
            MetadataInfo info = new MetadataInfo { SensorId = 5 };
            map.Add(viewerId, info);
            manager.ImageViewerMapping.Add(viewerId, new ImageViewerAddOn { InLiveMode = inLiveMode, PlaybackImageDateTime = Playback });
            return info;
        }

        [Fact]
        public void PlaybackViewerGetsTheObjectsOfItsSensorInsideTheWindow()
        {
            WSManagerMIP.ViGatewayWrapper wrapper = new WSManagerMIP.ViGatewayWrapper();
            // Sensor 5 events at -11, -9, 29 and 31 s and a sensor 6 event at 0 s; only -9 and 29
            // are expected back, so the sensor filter and a window that keeps -9 and 29 but drops
            // -11 and 31 decide what is kept.
            AddEvent(wrapper, 1, 5, -11, 100);
            AddEvent(wrapper, 2, 5, -9, 201);
            AddEvent(wrapper, 3, 6, 0, 300);
            AddEvent(wrapper, 4, 5, 29, 202);
            AddEvent(wrapper, 5, 5, 31, 400);
            Dictionary<Guid, MetadataInfo> map = new Dictionary<Guid, MetadataInfo>();
            MetadataPlaybackManager manager = new MetadataPlaybackManager(map) { ViGatewayWrapper = wrapper };
            MetadataInfo info = Register(manager, map, false);

            manager.Start();
            // Stop follows the wait so that no later tick changes the list while it is asserted
            // on.
            Wait.Until(() => info.RecordedMetadataList.Count == 2);
            manager.Stop();

            Assert.Equal(new ulong[] { 201, 202 }, info.RecordedMetadataList.Select(instance => instance.ObjectId));
            // AddEvent sets each box top to its object id, which shows the instance keeps its box.
            Assert.Equal(new double[] { 201, 202 }, info.RecordedMetadataList.Select(instance => instance.BoundingBox.Top));
            // Start is the earliest kept birth (event at -9 s: -10 s 250 ms) and end is the latest
            // kept death (event at 29 s: +30 s 750 ms).
            Assert.Equal(Playback.AddSeconds(-10).AddMilliseconds(250).ToLocalTime(), info.RecordedMetadataStartTime);
            Assert.Equal(Playback.AddSeconds(30).AddMilliseconds(750).ToLocalTime(), info.RecordedMetadataEndTime);
        }

        [Fact]
        public void TickLeavesEntriesUntouchedThatItMustNotServe()
        {
            WSManagerMIP.ViGatewayWrapper wrapper = new WSManagerMIP.ViGatewayWrapper();
            AddEvent(wrapper, 1, 5, 0, 100);

            Dictionary<Guid, MetadataInfo> hiddenMap = new Dictionary<Guid, MetadataInfo>();
            // One manager with the playback overlay turned off and one with no wrapper, each given
            // an ordinary playback viewer that neither may serve.
            MetadataPlaybackManager hidden = new MetadataPlaybackManager(hiddenMap) { ViGatewayWrapper = wrapper, ShowPlaybackOverlay = false };
            MetadataInfo hiddenInfo = Register(hidden, hiddenMap, false);
            Dictionary<Guid, MetadataInfo> unwrappedMap = new Dictionary<Guid, MetadataInfo>();
            MetadataPlaybackManager unwrapped = new MetadataPlaybackManager(unwrappedMap);
            MetadataInfo unwrappedInfo = Register(unwrapped, unwrappedMap, false);

            Dictionary<Guid, MetadataInfo> map = new Dictionary<Guid, MetadataInfo>();
            MetadataPlaybackManager manager = new MetadataPlaybackManager(map) { ViGatewayWrapper = wrapper };
            MetadataInfo served = Register(manager, map, false);
            // A live-mode viewer on the same sensor must be skipped, while the playback viewer
            // beside it is served.
            MetadataInfo live = Register(manager, map, true);
            // A metadata entry whose Guid has no viewer; the next two lines add it and a viewer
            // whose Guid has no metadata entry.
            MetadataInfo withoutViewer = new MetadataInfo { SensorId = 5 };
            map.Add(Guid.NewGuid(), withoutViewer);
            manager.ImageViewerMapping.Add(Guid.NewGuid(), new ImageViewerAddOn { PlaybackImageDateTime = Playback });

            hidden.Start();
            unwrapped.Start();
            manager.Start();
            // Waiting on the served entry shows that ticks ran; the other managers run for the
            // same span before they are stopped.
            Wait.Until(() => served.RecordedMetadataList.Count == 1);
            manager.Stop();
            unwrapped.Stop();
            hidden.Stop();

            foreach (MetadataInfo untouched in new[] { live, withoutViewer, hiddenInfo, unwrappedInfo })
            {
                // A default request time shows that no tick recorded a request for the entry, not
                // just that a request came back empty.
                Assert.Equal(default(DateTime), untouched.LastEventRequestTime);
                Assert.Empty(untouched.RecordedMetadataList);
            }
        }

        [Fact]
        public void FailingGatewayCallsAreLoggedAndGiveNull()
        {
            MetadataPlaybackManager manager = new MetadataPlaybackManager(new Dictionary<Guid, MetadataInfo>()) { ViGatewayWrapper = new WSManagerMIP.ViGatewayWrapper() };

            // A page size of 0 and the unknown id 424242 are the inputs this test relies on to
            // make the calls fail; each must come back as null instead of throwing.
            Assert.Null(manager.GetAnalyticEvents(new ViManagement.Utils.EventQueryParameters { NumberEventsPerPage = 0 }));
            Assert.Null(manager.GetEventMetadata(424242));

            string[] lines = EnvironmentManager.Instance.LogLines;
            Assert.Contains(lines, line => line.StartsWith("Error savVi-MIP MetadataPlaybackManager: Exception while getting events using Web Service:"));
            // The asserts check only line prefixes, and the logged KeyNotFoundException text must
            // include the unknown id.
            Assert.Contains(lines, line => line.StartsWith("Error savVi-MIP MetadataPlaybackManager: System.Collections.Generic.KeyNotFoundException") && line.Contains("424242"));
        }
    }
}
