/*
 * Adds a Fiddler tab on load and fills it with either the configuration view or an
 * unsupported-framework view, depending on the installed .NET Framework 4 version. Device ids are
 * built from four random bytes followed by the bytes of a per-instance counter, so ids from one
 * generator differ even if the random part repeats. Telemetry calls never throw into the caller.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;
using Fiddler;
using FiddlerOrchestra.Addon.Properties;
using FiddlerOrchestra.Connection.Encryption;
using FiddlerOrchestra.Connection.Transport;

namespace FiddlerOrchestra.Addon
{
    internal abstract class AesGcmDeviceIdGeneratorBase : IDeviceIdGenerator
    {
        private readonly RandomNumberGenerator random;

        protected abstract uint CurrentId { get; }

        protected AesGcmDeviceIdGeneratorBase()
        {
            this.random = RandomNumberGenerator.Create();
        }

        /// <summary>
        /// The result is always 8 bytes: 4 random bytes, then CurrentId in machine byte order; for
        /// example, counter 1 on a little-endian machine gives the random bytes followed by 01 00
        /// 00 00. Each call reads CurrentId once, so with the non-persisting subclass each call
        /// advances the counter by one.
        /// </summary>
        public byte[] GenerateId()
        {
            var randomBytes = new byte[4];
            random.GetBytes(randomBytes);

            byte[] currentServerIdAsBytes = BitConverter.GetBytes(this.CurrentId);

            var result = new byte[randomBytes.Length + currentServerIdAsBytes.Length];
            Array.Copy(randomBytes, result, randomBytes.Length);
            Array.Copy(currentServerIdAsBytes, 0, result, randomBytes.Length, currentServerIdAsBytes.Length);

            return result;
        }
    }

    internal static class AnalyticsHelper
    {
        internal static void TrackEvent(string @event)
        {
            Track("FiddlerOrchestraAddon", @event);
        }

        internal static void Track(string category, string action)
        {
            try
            {
                // The null-conditional call skips tracking when no telemetry object exists, and
                // the catch swallows any failure so analytics cannot break the addon.
                FiddlerApplication.oTelemetry?.TrackFeature(category, action, null);
            }
            catch
            {
                // ignore
            }
        }
    }

    internal static class Constants
    {
        internal static readonly string FiddlerOrchestraTitle = "Fiddler Orchestra Beta";

        internal static readonly string FiddlerOrchestraBlogLink = "https://blogs.example/fiddler-orchestra-article";
    }

    internal class NonPersistingAesGcmDeviceIdGenerator : AesGcmDeviceIdGeneratorBase, IDeviceIdGenerator
    {
        private uint currentId;

        internal NonPersistingAesGcmDeviceIdGenerator()
        {
            this.currentId = 0;
        }

        protected override uint CurrentId
        {
            get
            {
                // Post-increment returns the old value, so the first id carries 0; the counter
                // starts over for every new generator instance.
                return currentId++;
            }
        }
    }

    public class FiddlerOrchestraAddon : IFiddlerExtension
    {
        public void OnBeforeUnload()
        {
            // Method intentionally left empty.
        }

        public void OnLoad()
        {
            const string tabKey = "FiddlerOrchestraIcon";
            // The icon is registered under a key so its index can be looked up by that key when
            // the tab is built.
            FiddlerApplication.UI.tabsViews.ImageList.Images.Add(tabKey, Resources.FiddlerOrchestraIcon);

            var tab = new TabPage(Constants.FiddlerOrchestraTitle);
            tab.ImageIndex = FiddlerApplication.UI.tabsViews.ImageList.Images.IndexOfKey(tabKey);

            if (IsRunning461OrLater())
            {
                // .NET Framework is 4.6.1 or later and we can use AES GCM
                tab.Controls.Add(new FiddlerOrchestraConfigurationView());
            }
            else
            {
                // .NET Framework is older than 4.6.1 and AES GCM is not available
                tab.Controls.Add(new UnsupportedDotNetFrameworkView());
            }

            FiddlerApplication.UI.tabsViews.TabPages.Add(tab);
        }

        private bool IsRunning461OrLater()
        {
            FrameworkVersion version = Framework4VersionResolver.GetInstalledFramework4Version();

            // Any version at or below the 4.5.2 to 4.6.0 range counts as too old; anything above
            // it is treated as 4.6.1 or later.
            if (version <= FrameworkVersion.Framework452To460)
            {
                return false;
            }

            return true;
        }
    }
}
