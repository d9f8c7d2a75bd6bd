/*
 * Encrypts a byte array with AES-128 in CBC mode with PKCS7 padding and returns Base64 text. The
 * input is Base64-encoded first, and the UTF-8 bytes of that text are what get encrypted.
 */
namespace CryptoUtils
{
    #region using

    using System;
    using System.Security.Cryptography;
    using System.Text;
    using Org.BouncyCastle.Utilities.Encoders;

    #endregion using


    public class CifradoDes
    {
        public string Encrypt(byte[] bytesToEncrypt, byte[] key)
        {
            // The cipher key is the hex text of the key, cut or zero-padded to 16 bytes. For
            // example, key {0x01, 0xAB} becomes 4 hex characters followed by 12 zero bytes, and
            // only the first 8 key bytes ever reach the cipher.
            byte[] aux_key = Hex.Encode(key, 0, key.Length);
            string base64 = Convert.ToBase64String(bytesToEncrypt, 0, bytesToEncrypt.Length);

            var cypher = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };

            cypher.KeySize = 128;
            cypher.BlockSize = 128;
            var cypherKey = new byte[128 / 8];
            int copy_len = aux_key.Length;
            if (copy_len > cypherKey.Length)
                copy_len = cypherKey.Length;
            Array.Copy(aux_key, cypherKey, copy_len);
            cypher.Key = cypherKey;
            // The same 16-byte buffer serves as both key and IV, so decrypting needs only the key.
            cypher.IV = cypherKey;

            ICryptoTransform encryptor = cypher.CreateEncryptor();

            byte[] bytesToBeEncrypted = Encoding.UTF8.GetBytes(base64);
            return Convert.ToBase64String(encryptor.TransformFinalBlock(bytesToBeEncrypted, 0,
                bytesToBeEncrypted.Length));
        }
    }
}
