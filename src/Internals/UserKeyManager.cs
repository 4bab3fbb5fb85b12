/*
 * The current user's RSA keys: decrypts right keys encrypted for the user with the user's private
 * key (PKCS#8 DER), and encrypts right keys under a legitimate's public key (SubjectPublicKeyInfo
 * DER). Both use OAEP with SHA-256.
 */
using System.Security.Cryptography;

namespace PsrApi.Internals
{
    internal class UserKeyManager
    {
        private readonly byte[] _privateKey;

        internal UserKeyManager(byte[] privateKey)
        {
            _privateKey = privateKey;
        }

        internal byte[] DecryptRightKeyWithCurrentUserKey(byte[] encryptedRightKey)
        {
            using var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(_privateKey, out _);
            return rsa.Decrypt(encryptedRightKey, RSAEncryptionPadding.OaepSHA256);
        }

        internal byte[] EncryptDataRightKey(byte[] rightKey, byte[] publicKey)
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            return rsa.Encrypt(rightKey, RSAEncryptionPadding.OaepSHA256);
        }
    }
}
