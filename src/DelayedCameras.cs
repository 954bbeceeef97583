/*
 * Keeps a map from camera Guid to a time, and every read and write takes _cameraLock. RemoveByTime
 * drops all entries whose time is not later than a given cutoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenriTix.Background
{
    public class DelayedCameras
    {
        private Dictionary<Guid, DateTime> _camerasToDelay = new Dictionary<Guid, DateTime>();
        private object _cameraLock = new object();

        public void Add(Guid guid, DateTime time)
        {
            lock (this._cameraLock)
            {
                // Dictionary.Add throws ArgumentException when the Guid is already present.
                // UpdateTime is the call that inserts or overwrites.
                this._camerasToDelay.Add(guid, time);
            }
        }

        public void Remove(Guid guid)
        {
            lock (this._cameraLock)
            {
                this._camerasToDelay.Remove(guid);
            }
        }

        public void UpdateTime(Guid guid, DateTime time)
        {
            lock (this._cameraLock)
            {
                this._camerasToDelay[guid] = time;
            }
        }

        public void Clear()
        {
            lock (this._cameraLock)
            {
                this._camerasToDelay.Clear();
            }
        }

        public int Count
        {
            get
            {
                lock(this._cameraLock)
                {
                    return this._camerasToDelay.Count;
                }
            }
        }

        public bool Contains(Guid guid)
        {
            lock (this._cameraLock)
            {
                return this._camerasToDelay.ContainsKey(guid);
            }
        }

        public void RemoveByTime(DateTime time)
        {
            lock (this._cameraLock)
            {
                // Rebuilds the map keeping only entries strictly later than time. It compares raw
                // Ticks, so DateTimeKind is ignored. For example, entries at 10:00 and 10:05 with
                // a cutoff of 10:00 leave only the 10:05 entry.
                this._camerasToDelay = this._camerasToDelay.Where(c => c.Value.Ticks > time.Ticks).ToDictionary(k => k.Key, v => v.Value);
            }
        }
    }
}
