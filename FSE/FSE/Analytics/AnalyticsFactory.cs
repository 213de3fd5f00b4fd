/*
 * Picks one IAnalytics implementation once, when the singleton is created: the shared FseAnalytics
 * tracker if CONFIG enables analytics, otherwise a do-nothing EmptyAnalytics.
 */
namespace FSE.Analytics
{
    internal sealed class AnalyticsFactory
    {
        private static readonly AnalyticsFactory instance = new AnalyticsFactory();

        private AnalyticsFactory()
        {
            if(CONFIG.IsAnalyticsEnabled)
            {
                Analytics = FseAnalytics.Instance;
            }
            else
            {
                Analytics = new EmptyAnalytics();
            }
        }

        internal static AnalyticsFactory Instance => instance;

        internal IAnalytics Analytics { get; private set; }
    }
}
