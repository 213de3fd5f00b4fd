/*
 * Single shared factory, reached through Instance, that hands out key generators; each
 * GetAesGcmKeyGenerator call returns a new generator, which holds no state of its own.
 */
namespace FiddlerOrchestra.Connection.Encryption
{
    public class KeyGeneratorFactory
    {
        private static readonly KeyGeneratorFactory instance = new KeyGeneratorFactory();

        private KeyGeneratorFactory()
        {

        }

        public static KeyGeneratorFactory Instance
        {
            get
            {
                return instance;
            }
        }

        public IKeyGenerator GetAesGcmKeyGenerator()
        {
            return new AesGcmKeyGenerator();
        }
    }
}
