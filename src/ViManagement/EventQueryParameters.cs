using System;

namespace ViManagement.Utils
{
    /// <summary>
    /// Filter and paging of an analytics event query. A filter left unset matches every event, and
    /// the paging defaults ask for the first page (pages count from 0).
    /// </summary>
    public class EventQueryParameters
    {
        public uint? SiteId { get; set; }
        public uint? SensorId { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public bool Sort { get; set; } = true;
        public Guid[] RulesGuids { get; set; }
        public int StartPage { get; set; }
        public int EndPage { get; set; }
        public int NumberEventsPerPage { get; set; } = 100;
    }
}
