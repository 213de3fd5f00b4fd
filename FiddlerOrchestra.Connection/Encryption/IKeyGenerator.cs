/*
 * Contract for objects that hand out a new encryption key on every call.
 */
namespace FiddlerOrchestra.Connection.Encryption
{
    public interface IKeyGenerator
    {
        byte[] GenerateKey();
    }
}
