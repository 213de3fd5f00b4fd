/*
 * Implements IAnalytics with empty methods, so callers can start, stop and report features or
 * exceptions without checking whether analytics is enabled.
 */
using System;

namespace FSE.Analytics
{
    internal sealed class EmptyAnalytics : IAnalytics
    {
        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void TrackException(Exception exception)
        {
        }

        public void TrackFeature(string category, string eventAction)
        {
        }

        public void TrackFeatureValue(string category, string eventAction, long value)
        {
        }
    }
}
