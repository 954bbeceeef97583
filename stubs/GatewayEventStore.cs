// Stand-in for the analytics gateway web service, which cannot be had here: the event store that
// both of its service sets (WSManagerMIP and WSManager42) answer from. The host's part puts events
// and their metadata in; every answer is computed from what was put in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ViGatewayStandIn
{
    /// <summary>
    /// An analytics event of either service set, as the host's part puts it in.
    /// </summary>
    public class GatewayEvent
    {
        public uint Id { get; set; }
        public uint SiteId { get; set; }
        public uint SensorId { get; set; }
        public DateTime EventTime { get; set; }
    }

    /// <summary>
    /// Keeps the events put in, with the metadata of each, and answers the gateway's queries from
    /// them.
    /// </summary>
    public class GatewayEventStore<TEvent, TMetadata> where TEvent : GatewayEvent
    {
        private readonly List<TEvent> _events = new List<TEvent>();
        private readonly Dictionary<uint, TMetadata> _metadata = new Dictionary<uint, TMetadata>();

        public void AddEvent(TEvent analyticEvent, TMetadata metadata)
        {
            lock (_events)
            {
                _events.Add(analyticEvent);
                _metadata[analyticEvent.Id] = metadata;
            }
        }

        /// <summary>
        /// The events that match the site, the sensor and the time range wherever each is
        /// specified, in time order, cut into pages of eventsPerPage; pages startPage to endPage
        /// (counted from 0) are returned. An eventsPerPage below 1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected TEvent[][] FilteredPages(uint? siteId, bool siteIdSpecified, uint? sensorId, bool sensorIdSpecified, DateTime? startTime, bool startTimeSpecified, DateTime? endTime, bool endTimeSpecified, int startPage, int endPage, int eventsPerPage)
        {
            lock (_events)
            {
                return _events
                    .Where(e => !siteIdSpecified || e.SiteId == siteId)
                    .Where(e => !sensorIdSpecified || e.SensorId == sensorId)
                    .Where(e => !startTimeSpecified || e.EventTime.ToUniversalTime() >= startTime.Value.ToUniversalTime())
                    .Where(e => !endTimeSpecified || e.EventTime.ToUniversalTime() <= endTime.Value.ToUniversalTime())
                    .OrderBy(e => e.EventTime.ToUniversalTime())
                    .Chunk(eventsPerPage)
                    .Skip(startPage)
                    .Take(endPage - startPage + 1)
                    .ToArray();
            }
        }

        /// <summary>
        /// The stored metadata of each id asked for; an unknown id throws KeyNotFoundException.
        /// </summary>
        protected TMetadata[] Metadata(uint[] eventIds)
        {
            lock (_events)
            {
                return eventIds.Select(id => _metadata[id]).ToArray();
            }
        }
    }
}
