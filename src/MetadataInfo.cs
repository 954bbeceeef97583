using FenriTix.Integration;
using System;
using System.Collections.Generic;
using System.Linq;
   
namespace FenriTix.Background
{
    /// <summary>
    /// Class to save recorded and latest metadata
    /// </summary>
    public class MetadataInfo
    {
        /// <summary>
        /// SensorId is the identification number for sensor like Barriers, VMares etc
        /// </summary>
        uint sensorId;

       /// <summary>
       /// RecordedMetadataList is the list of recorded data
       /// </summary>
        List<QueryResultObjectInstanceWithId> recordedMetadataList;

        /// <summary>
        ///  LatestMetadataList is the list of latest data
        /// </summary>
        List<DataInfo> latestMetadataList;

        /// <summary>
        /// RecordedMetadataStartTime to save the start time from which the recorded data is to be considered
        /// </summary>
        DateTime recordedMetadataStartTime;

        /// <summary>
        /// RecordedMetadataEndTime to save the end time till which the recorded data is to be considered
        /// </summary>
        DateTime recordedMetadataEndTime;

        /// <summary>
        /// LastEventRequestTime to save the time at which the request to get recorded and latest event are send to IntegrationPlugIn
        /// </summary>
        DateTime lastEventRequestTime;

        /// <summary>
        /// NeedToClearOverlays is bool value to check if the overlays are visible or not without any metadata. otherwise we need to make call to unaffected camera also
        /// </summary>
        bool needToClearOverlays;

        /// <summary>
        /// Both lists start empty, so callers can add to them without a null check. The DateTime
        /// fields stay at DateTime.MinValue and the sensor id stays 0 until they are set.
        /// </summary>
        public MetadataInfo()
        {
            recordedMetadataList = new List<QueryResultObjectInstanceWithId>();
            latestMetadataList = new List<DataInfo>();
            // Overlays are not cleared until a caller sets this flag.
            needToClearOverlays = false;
        }

        public uint SensorId
        {
            get { return this.sensorId; }
            set { this.sensorId = value; }
        }

        public List<QueryResultObjectInstanceWithId> RecordedMetadataList
        {
            get { return this.recordedMetadataList; }
            // The setter stores the given list itself, so the caller and this object share it
            // afterwards. Assigning null here undoes the empty list made by the constructor.
            set { this.recordedMetadataList = value; }
        }

        public List<DataInfo> LatestMetadataList
        {
            get { return this.latestMetadataList; }
            // As with the recorded list, the given list is stored as it is, and null is accepted.
            set { this.latestMetadataList = value; }
        }

        public DateTime RecordedMetadataStartTime
        {
            get { return this.recordedMetadataStartTime; }
            set { this.recordedMetadataStartTime = value; }
        }

        /// <summary>
        /// Nothing here checks that the end time comes after RecordedMetadataStartTime. The caller
        /// has to keep that order.
        /// </summary>
        public DateTime RecordedMetadataEndTime
        {
            get { return this.recordedMetadataEndTime; }
            set { this.recordedMetadataEndTime = value; }
        }

        public DateTime LastEventRequestTime
        {
            get { return this.lastEventRequestTime; }
            set { this.lastEventRequestTime = value; }
        }

        public bool NeedToClearOverlays
        {
            get { return this.needToClearOverlays; }
            set { this.needToClearOverlays = value; }
        }
    }
}
