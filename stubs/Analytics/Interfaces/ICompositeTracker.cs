// Stand-in for the tracker interface of the third-party analytics library (see TrackerBuilder.cs).
using System;

namespace Analytics.Interfaces
{
    public interface ICompositeTracker
    {
        void Start(bool startSession);
        void Stop();
        void TrackException(Exception exception, bool isFatal);
        void TrackFeature(string category, string eventAction, string label);
        void TrackFeatureValue(string category, string eventAction, long value);
    }
}
