/*
 * Describes a device to its peer: its operating system and its name.
 */
namespace FiddlerOrchestra.Connection.Handshake
{
    public interface ISystemInformation
    {
        OperatingSystem OperatingSystem { get; }

        string DeviceName { get; }
    }
}
