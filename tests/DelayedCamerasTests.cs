/*
 * Checks the delayed-camera set: adding, a duplicate add, updating an unknown id, repeated
 * removal, clearing, and where RemoveByTime draws its line.
 */
using System;
using Xunit;

namespace FenriTix.Background.Tests
{
    public class DelayedCamerasTests
    {
        private static readonly DateTime Noon = new DateTime(2026, 12, 13, 12, 0, 0);

        [Fact]
        public void TracksAddedUpdatedRemovedAndClearedCameras()
        {
            DelayedCameras cameras = new DelayedCameras();
            Guid first = Guid.NewGuid();
            Guid second = Guid.NewGuid();

            cameras.Add(first, Noon);
            // Adding an id already present throws ArgumentException, while UpdateTime of the
            // unknown second id adds it, which makes the count 2.
            Assert.Throws<ArgumentException>(() => cameras.Add(first, Noon));
            cameras.UpdateTime(second, Noon);
            Assert.True(cameras.Contains(first));
            Assert.True(cameras.Contains(second));
            Assert.Equal(2, cameras.Count);

            cameras.Remove(first);
            // A second Remove of an id no longer present must not throw.
            cameras.Remove(first);
            Assert.False(cameras.Contains(first));
            Assert.Equal(1, cameras.Count);

            cameras.Clear();
            Assert.Equal(0, cameras.Count);
        }

        [Fact]
        public void RemoveByTimeDropsCamerasAtOrBeforeTheTimeAndKeepsLaterOnes()
        {
            DelayedCameras cameras = new DelayedCameras();
            Guid before = Guid.NewGuid();
            Guid at = Guid.NewGuid();
            Guid later = Guid.NewGuid();
            Guid movedLater = Guid.NewGuid();
            // One tick either side of Noon pins the boundary: the entry before and the one at Noon
            // go, the later one stays.
            cameras.Add(before, Noon.AddTicks(-1));
            cameras.Add(at, Noon);
            cameras.Add(later, Noon.AddTicks(1));
            cameras.Add(movedLater, Noon);
            // movedLater starts at Noon but is moved one second on, so removal goes by the updated
            // time.
            cameras.UpdateTime(movedLater, Noon.AddSeconds(1));

            cameras.RemoveByTime(Noon);

            Assert.False(cameras.Contains(before));
            Assert.False(cameras.Contains(at));
            Assert.True(cameras.Contains(later));
            Assert.True(cameras.Contains(movedLater));
            Assert.Equal(2, cameras.Count);
        }
    }
}
