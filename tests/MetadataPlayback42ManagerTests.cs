/*
 * Drives MetadataPlayback42Manager against a gateway filled with VIObject_Data text and checks
 * what it records for sensor 7 around the playback time. Fragment builds each fragment's XML from
 * a few numbers. Start wires one viewer to one MetadataInfo42, runs the manager until a condition
 * on that info holds, stops it and returns the info. One test traces box, time, id, colour,
 * history and the recorded window; the other shows which fragments are dropped and that a bad one
 * is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using WSManager42.ViGateway;
using Xunit;

namespace FenriTix.Background.Tests
{
    public class MetadataPlayback42ManagerTests
    {
        /// <summary>
        /// Must match the namespace in the XmlRoot on VIObject_Data; the second test uses another
        /// one to show that such fragments are left out.
        /// </summary>
        private const string ObjectDataNamespace = "http://www.aspectusvi.com/XML_Object_Data";
        private static readonly DateTime Playback = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// A VIObject_Data fragment, stamped at the offset from the playback time, with one
        /// instance whose history has one point.
        /// </summary>
        private static string Fragment(string xmlNamespace, int offsetSeconds, uint milliSeconds, string id, uint color, double top)
        {
            // Invariant culture keeps a point as the decimal separator in the box numbers. Top is
            // the given value, Bottom top+0.5, Left top+0.125 and Right top+0.25, and the history
            // point takes X from Left and Y from Top. For top 0.125 that gives 0.125, 0.625, 0.25,
            // 0.375 and X 0.25.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "<VIObject_Data xmlns=\"{0}\"><TimeStamp>{1:yyyy-MM-ddTHH:mm:ssZ}</TimeStamp><MilliSeconds>{2}</MilliSeconds>"
                + "<VIObject_Instance><Bounding_Box><Top>{5}</Top><Bottom>{6}</Bottom><Left>{7}</Left><Right>{8}</Right></Bounding_Box>"
                + "<ID>{3}</ID><ColorARGB>{4}</ColorARGB><HistoryPath><Point><X>{7}</X><Y>{5}</Y></Point></HistoryPath></VIObject_Instance></VIObject_Data>",
                xmlNamespace, Playback.AddSeconds(offsetSeconds), milliSeconds, id, color, top, top + 0.5, top + 0.125, top + 0.25);
        }

        private static MetadataInfo42 Start(Action<WSManager42.ViGatewayWrapper> addEvents, Func<MetadataInfo42, bool> done)
        {
            WSManager42.ViGatewayWrapper wrapper = new WSManager42.ViGatewayWrapper();
            addEvents(wrapper);
            Guid viewerId = Guid.NewGuid();
            MetadataInfo42 info = new MetadataInfo42 { SensorId = 7 };
            MetadataPlayback42Manager manager = new MetadataPlayback42Manager(new Dictionary<Guid, MetadataInfo42> { { viewerId, info } }) { ViGatewayWrapper = wrapper };
            manager.ImageViewerMapping.Add(viewerId, new ImageViewerAddOn { PlaybackImageDateTime = Playback });

            manager.Start();
            // Waiting on the caller's own condition, such as exactly two records, keeps the
            // asserts from reading a list that is still being filled.
            Wait.Until(() => done(info));
            manager.Stop();
            return info;
        }

        [Fact]
        public void FragmentsOfAnEventBecomeInstancesWithBoxTimeIdColourAndHistory()
        {
            // Both fragments are in one event's text; offsets of 1 s and 2 s put them well inside
            // the window checked at the end.
            string metadata = Fragment(ObjectDataNamespace, 1, 120, "31", 0xFF00FF00, 0.125) + Fragment(ObjectDataNamespace, 2, 980, "32", 0xFFFF0000, 0.25);

            MetadataInfo42 info = Start(wrapper => wrapper.WSViGateway.AddEvent(new Event { Id = 1, SensorId = 7, EventTime = Playback }, new EventMetadata { Metadata = metadata }),
                                        recorded => recorded.RecordedMetadataList.Count == 2);

            Assert.Equal(2, info.RecordedMetadataList.Count);
            QueryResultObject42InstanceWithId first = info.RecordedMetadataList[0];
            QueryResultObject42InstanceWithId second = info.RecordedMetadataList[1];
            Assert.Equal(31UL, first.ObjectId);
            Assert.Equal(0xFF00FF00, first.Color);
            Assert.Equal(new[] { 0.125, 0.625, 0.25, 0.375 }, new[] { first.BoundingBox.Top, first.BoundingBox.Bottom, first.BoundingBox.Left, first.BoundingBox.Right });
            // The stamp carries whole seconds and the 120 ms come from MilliSeconds, so the
            // expected value is 12:00:01.120 UTC turned to local time.
            Assert.Equal(Playback.AddSeconds(1).AddMilliseconds(120).ToLocalTime(), first.Timestamp.Value);
            Assert.Equal(120U, first.Timestamp.MilliSeconds);
            Assert.Equal(0.25, Assert.Single(first.History).X);
            Assert.Equal(32UL, second.ObjectId);
            Assert.Equal(0xFFFF0000, second.Color);
            Assert.Equal(0.25, second.BoundingBox.Top);
            Assert.Equal(Playback.AddSeconds(2).AddMilliseconds(980).ToLocalTime(), second.Timestamp.Value);
            Assert.Equal(0.25, Assert.Single(second.History).Y);
            // The recorded range runs from 10 s before to 30 s after the playback time, in local
            // time.
            Assert.Equal(Playback.AddSeconds(-10).ToLocalTime(), info.RecordedMetadataStartTime);
            Assert.Equal(Playback.AddSeconds(30).ToLocalTime(), info.RecordedMetadataEndTime);
        }

        [Fact]
        public void OtherNamespaceIsIgnoredBadFragmentIsLoggedAndSkippedAndEmptyMetadataAddsNothing()
        {
            // The first fragment has another namespace and the second an ID that cannot be read as
            // a ulong, so only the third, ID 43, is fit to record.
            string metadata = Fragment("urn:other", 1, 0, "41", 1, 0.1) + Fragment(ObjectDataNamespace, 1, 0, "not-a-number", 2, 0.2) + Fragment(ObjectDataNamespace, 1, 0, "43", 3, 0.3);

            MetadataInfo42 info = Start(wrapper =>
            {
                // Event 1's empty metadata must add nothing and must not stop event 2 from being
                // read.
                wrapper.WSViGateway.AddEvent(new Event { Id = 1, SensorId = 7, EventTime = Playback }, new EventMetadata { Metadata = string.Empty });
                wrapper.WSViGateway.AddEvent(new Event { Id = 2, SensorId = 7, EventTime = Playback.AddSeconds(1) }, new EventMetadata { Metadata = metadata });
            }, recorded => recorded.RecordedMetadataList.Count > 0);

            Assert.Equal(43UL, Assert.Single(info.RecordedMetadataList).ObjectId);
            // The expected line follows EnvironmentManager.Log's form with isError true; the
            // single record of 43 shows that a failed fragment does not keep a later one in the
            // same text from being recorded.
            Assert.Contains(EnvironmentManager.Instance.LogLines, line => line == "Error videoGatewayManager__MetaDataLatest: Exception while Deserialize MetaData");
        }
    }
}
