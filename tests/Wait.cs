using System;
using System.Diagnostics;
using System.Threading;

namespace FenriTix.Background.Tests
{
    /// <summary>
    /// Waits for a manager's timer to have done its work.
    /// </summary>
    internal static class Wait
    {
        /// <summary>
        /// Polls until the condition holds or 10 s pass, then lets the tick that made it hold
        /// finish.
        /// </summary>
        internal static void Until(Func<bool> condition)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!condition() && stopwatch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }
            Thread.Sleep(300);
        }
    }
}
