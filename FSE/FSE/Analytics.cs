/*
 * Lazily builds one analytics monitor from settings keyed by ProductId and hands it out through
 * the static Instance property.
 */
using EQATEC.Analytics.Monitor;

namespace FSE
{
    internal class AnalyticsMonitor
    {
        const string ProductId = "YOUR_PRODUCT_ID";

        private static AnalyticsMonitor instance;
        private AnalyticsMonitor()
        {
            var settings = GetSettings();
            Monitor = AnalyticsMonitorFactory.Create(settings);
        }

        public static IAnalyticsMonitor Instance
        {
            get
            {
                // The wrapper and its monitor are created on the first read of Instance; later
                // reads reuse them.
                if (instance == null) 
                {
                    instance = new AnalyticsMonitor(); 
                }
                // Callers get the wrapped monitor, never the wrapper itself.
                return instance.Monitor;
            }
        }

        private IAnalyticsMonitor Monitor { get; set; }

        private IAnalyticsMonitorSettings GetSettings()
        {
            return AnalyticsMonitorFactory.CreateSettings(ProductId);
        }

    }
}
