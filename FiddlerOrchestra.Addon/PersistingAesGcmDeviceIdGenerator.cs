using FiddlerOrchestra.Connection.Encryption;

namespace FiddlerOrchestra.Addon
{
    internal class PersistingAesGcmDeviceIdGenerator : AesGcmDeviceIdGeneratorBase, IDeviceIdGenerator
    {
        private readonly EncryptionSecretsPersister persister;

        internal PersistingAesGcmDeviceIdGenerator(EncryptionSecretsPersister persister)
        {
            this.persister = persister;
        }

        /// <summary>
        /// Returns the stored counter after persisting the next value, so an id is never handed
        /// out twice, not even after a restart. The persister is the lock, so generators sharing
        /// it do not interleave.
        /// </summary>
        protected override uint CurrentId
        {
            get
            {
                lock (persister)
                {
                    uint currentId = persister.DeviceIdCounter;
                    persister.DeviceIdCounter = currentId + 1;
                    return currentId;
                }
            }
        }
    }
}
