using System;

namespace FenriTix.Common
{
    /// <summary>
    /// Conversions of the gateway's time stamps.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// The local time of a gateway time stamp, its milliseconds added; a value of unspecified
        /// kind is taken as UTC.
        /// </summary>
        public static DateTime GetLocalTimeFromTs(DateTime value, uint milliSeconds)
        {
            return value.AddMilliseconds(milliSeconds).ToLocalTime();
        }

        /// <summary>
        /// The local time of a VIObject_Data fragment's time stamp, milliseconds included.
        /// </summary>
        public static DateTime GetLocalTimeFromTs(VIObject_Data data)
        {
            return GetLocalTimeFromTs(data.TimeStamp, data.MilliSeconds);
        }
    }
}
