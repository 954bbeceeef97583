// Stand-in for the WSManager42 service set of the analytics gateway web service, which cannot be
// had here: the wrapper, the two calls the back end makes and the data types it uses. The calls
// answer from the events that the host's part puts in (see GatewayEventStore); an event's
// metadata is text of VIObject_Data XML fragments.
using System;
using System.Linq;
using ViGatewayStandIn;

namespace WSManager42
{
    /// <summary>
    /// Holds the gateway's service client.
    /// </summary>
    public class ViGatewayWrapper
    {
        public ViGateway.WSViGateway WSViGateway { get; } = new ViGateway.WSViGateway();
    }
}

namespace WSManager42.ViGateway
{
    public enum EventPageOrder
    {
        Ascending
    }

    /// <summary>
    /// The gateway's service client, answering from its stored events.
    /// </summary>
    public class WSViGateway : GatewayEventStore<Event, EventMetadata>
    {
        /// <summary>
        /// Hands out the matching pages through the out parameter (see FilteredPages); the order
        /// is always by time, and the options whose meaning the back end does not tell are
        /// accepted and not applied.
        /// </summary>
        public void EventGetFilteredPages(EventPageOrder order, bool orderSpecified, uint? siteId, bool siteIdSpecified, uint? sensorId, bool sensorIdSpecified, uint? option1, bool option1Specified, string option2, bool option2Specified,
                                          DateTime? startTime, bool startTimeSpecified, DateTime? endTime, bool endTimeSpecified, int option3,
                                          bool option3Specified, string option4, bool option4Specified, string option5, int startPage, int endPage, int eventsPerPage, out EventPage[] pages)
        {
            pages = FilteredPages(siteId, siteIdSpecified, sensorId, sensorIdSpecified, startTime, startTimeSpecified, endTime, endTimeSpecified, startPage, endPage, eventsPerPage)
                .Select(events => new EventPage { Events = events })
                .ToArray();
        }

        public EventMetadata[] EventGetMetadata(uint[] eventIds)
        {
            return Metadata(eventIds);
        }
    }

    public class EventPage
    {
        public Event[] Events { get; set; }
    }

    public class Event : GatewayEvent
    {
    }

    public class EventMetadata
    {
        public string Metadata { get; set; }
    }

    public class QueryResultObjectInstance
    {
        public Box BoundingBox { get; set; }
        public Time Timestamp { get; set; }
    }

    public class Box
    {
        public double Top { get; set; }
        public double Bottom { get; set; }
        public double Left { get; set; }
        public double Right { get; set; }
    }

    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// A gateway time stamp: the time and its milliseconds.
    /// </summary>
    public class Time
    {
        public DateTime Value { get; set; }
        public uint MilliSeconds { get; set; }
    }
}
