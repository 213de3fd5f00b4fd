using System;
using System.IO;

namespace FiddlerOrchestra.Addon
{
    /// <summary>
    /// Keeps the private key and the device-id counter across host restarts, as two files in the
    /// user's application data folder (FiddlerOrchestra/PrivateKey in base64, and
    /// FiddlerOrchestra/DeviceIdCounter).
    /// </summary>
    internal class EncryptionSecretsPersister
    {
        internal static readonly EncryptionSecretsPersister Instance = new EncryptionSecretsPersister(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FiddlerOrchestra"));

        private readonly string folder;

        internal EncryptionSecretsPersister(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Null while no key has been stored.
        /// </summary>
        internal byte[] PrivateKey
        {
            get
            {
                var text = Read("PrivateKey");

                return text == null ? null : Convert.FromBase64String(text);
            }
            set
            {
                Write("PrivateKey", Convert.ToBase64String(value));
            }
        }

        /// <summary>
        /// The next device id to hand out; 0 while none has been stored.
        /// </summary>
        internal uint DeviceIdCounter
        {
            get
            {
                var text = Read("DeviceIdCounter");

                return text == null ? 0 : uint.Parse(text);
            }
            set
            {
                Write("DeviceIdCounter", value.ToString());
            }
        }

        private string Read(string name)
        {
            var path = Path.Combine(folder, name);

            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        private void Write(string name, string text)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), text);
        }
    }
}
