/*
 * Defines the analytics calls the program makes: feature events with or without a value,
 * exceptions, and session start and stop.
 */
using System;

namespace FSE.Analytics
{
    internal interface IAnalytics
    {
        void TrackFeature(string category, string eventAction);
        void TrackFeatureValue(string category, string eventAction, long value);
        void TrackException(Exception exception);
        void Start();
        void Stop();
    }
}
