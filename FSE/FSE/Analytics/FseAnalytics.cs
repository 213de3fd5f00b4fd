/*
 * Forwards IAnalytics calls to a composite tracker that the private constructor builds once from
 * the application name and product version. The class is a singleton exposed through Instance.
 * Start asks the tracker for a new session only on the first call after construction or after
 * Stop.
 */
using System;
using System.Net;
using System.Windows.Forms;
using Analytics;
using Analytics.Interfaces;

namespace FSE.Analytics
{
    internal sealed class FseAnalytics: IAnalytics
    {
        private static readonly FseAnalytics instance = new FseAnalytics();
        private readonly ICompositeTracker compositeTracker;
        private bool started;

        private FseAnalytics()
        {
            compositeTracker = TrackerBuilder.Instance
                .AddGoogleAnalytics("YOUR_TRACKING_ID", @"FiddlerScript Editor", Application.ProductVersion, 0d, default(IWebProxy))
                .Build();
        }

        public static IAnalytics Instance => instance;

        public void Start()
        {
            // A repeated Start without a Stop in between passes false, so no second session is
            // opened.
            var startSession = !started;
            compositeTracker.Start(startSession);
            started = true;
        }

        public void Stop()
        {
            compositeTracker.Stop();
            started = false;
        }

        public void TrackException(Exception exception)
        {
            compositeTracker.TrackException(exception, false);
        }

        public void TrackFeature(string category, string eventAction)
        {
            compositeTracker.TrackFeature(category, eventAction, null);
        }

        public void TrackFeatureValue(string category, string eventAction, long value)
        {
            compositeTracker.TrackFeatureValue(category, eventAction, value);
        }
    }
}
