/*
 * Holds one window's playback overlay state: the sensor id, fetched metadata, the time range that
 * metadata covers and when it was last requested.
 */
using FenriTix.Integration;
using System;
using System.Collections.Generic;

namespace FenriTix.Background
{
    public class MetadataInfo42
    {
        public uint SensorId { get; set; }
        public List<QueryResultObject42InstanceWithId> RecordedMetadataList { get; set; }
        public List<DataInfo> LatestMetadataList { get; set; }
        public DateTime RecordedMetadataStartTime { get; set; }
        public DateTime RecordedMetadataEndTime { get; set; }
        public DateTime LastEventRequestTime { get; set; }

        public bool NeedToClearOverlays { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so the playback callback can Clear and Add
        /// without checks.
        /// </summary>
        public MetadataInfo42()
        {
            RecordedMetadataList = new List<QueryResultObject42InstanceWithId>();
            LatestMetadataList = new List<DataInfo>();
            NeedToClearOverlays = false;
        }
    }
}
