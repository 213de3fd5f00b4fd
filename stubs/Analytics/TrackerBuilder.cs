// Stand-in for the third-party analytics library that the script editor (010) builds its trackers
// with. Only what FSE.Analytics.FseAnalytics calls; it records and sends nothing.
using System;
using System.Net;
using Analytics.Interfaces;

namespace Analytics
{
    public sealed class TrackerBuilder
    {
        public static TrackerBuilder Instance => new TrackerBuilder();

        public TrackerBuilder AddGoogleAnalytics(string trackingId, string applicationName, string applicationVersion, double sampleRate, IWebProxy proxy)
        {
            return this;
        }

        public ICompositeTracker Build()
        {
            return new CompositeTracker();
        }

        private sealed class CompositeTracker : ICompositeTracker
        {
            public void Start(bool startSession) { }
            public void Stop() { }
            public void TrackException(Exception exception, bool isFatal) { }
            public void TrackFeature(string category, string eventAction, string label) { }
            public void TrackFeatureValue(string category, string eventAction, long value) { }
        }
    }
}
