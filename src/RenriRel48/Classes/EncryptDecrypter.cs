/*
 * Encrypts and decrypts byte arrays with one RSA key held in the current user's CSP key container
 * named RenriRel. All calls share a single static provider. Device uses this to store user names
 * and passwords.
 */
using System.Security.Cryptography;

namespace PelvoBex.Classes
{
    public class EncryptDecrypter
    {
        static RSACryptoServiceProvider rsaCryptoServiceProvider;

        static EncryptDecrypter()
        {
            if (rsaCryptoServiceProvider == null)
            {
                GetKeyFromContainer("RenriRel");
            }


        }

        /// <summary>
        /// Opening a container by name loads its stored key, or creates and persists a new one. The
        /// same user can therefore decrypt data saved in earlier runs.
        /// </summary>
        private static void GetKeyFromContainer(string containerName)
        {
            CspParameters cp = new CspParameters();

            // Specify the container name using the passed-in
            cp.KeyContainerName = containerName;
            rsaCryptoServiceProvider = new RSACryptoServiceProvider(cp);

        }

        /// <summary>
        /// false selects PKCS#1 v1.5 padding. The data must fit in a single RSA block, because
        /// nothing here splits it.
        /// </summary>
        public static byte[] Encrypt(byte[] dataToEncrypt)
        {
            return rsaCryptoServiceProvider.Encrypt(dataToEncrypt, false);
        }

        public static byte[] Decrypt(byte[] dataToDecrypt)
        {
            return rsaCryptoServiceProvider.Decrypt(dataToDecrypt, false);
        }

    }
}
