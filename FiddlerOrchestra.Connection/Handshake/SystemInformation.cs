/*
 * Holds a device's operating system and name and converts them to and from the bytes that the
 * system information steps exchange. The two conversions undo each other, except that a null name
 * comes back as an empty string.
 */
using System;
using System.Text;

namespace FiddlerOrchestra.Connection.Handshake
{
    public class SystemInformation : ISystemInformation
    {
        public SystemInformation(OperatingSystem operatingSystem, string deviceName)
        {
            this.OperatingSystem = operatingSystem;
            this.DeviceName = deviceName;
        }

        public OperatingSystem OperatingSystem { get; private set; }

        public string DeviceName { get; private set; }

        /// <summary>
        /// Wire form: [operating system byte][device name in UTF-8]; no information is no bytes.
        /// </summary>
        internal static byte[] ToBytes(ISystemInformation systemInformation)
        {
            if (systemInformation == null)
            {
                // Zero bytes mean no information, matching FromBytes, which returns null for them.
                return new byte[0];
            }

            var name = Encoding.UTF8.GetBytes(systemInformation.DeviceName ?? string.Empty);
            var result = new byte[1 + name.Length];
            result[0] = (byte)systemInformation.OperatingSystem;
            Array.Copy(name, 0, result, 1, name.Length);
            return result;
        }

        internal static ISystemInformation FromBytes(byte[] buffer)
        {
            if (buffer.Length == 0)
            {
                return null;
            }

            // The first byte is the operating system and the rest is the name, so a one-byte
            // buffer gives an empty name.
            return new SystemInformation((OperatingSystem)buffer[0], Encoding.UTF8.GetString(buffer, 1, buffer.Length - 1));
        }
    }
}
