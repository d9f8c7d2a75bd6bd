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
            byte[] aux_key = Hex.Encode(key, 0, key.Length);
            string strin = Convert.ToBase64String(bytesToEncrypt, 0, bytesToEncrypt.Length);

            var cypher = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 };

            cypher.KeySize = 128;
            cypher.BlockSize = 128;
            var ok = new byte[128 / 8];
            int copy_len = aux_key.Length;
            if (copy_len > ok.Length)
                copy_len = ok.Length;
            Array.Copy(aux_key, ok, copy_len);
            cypher.Key = ok;
            cypher.IV = ok;

            ICryptoTransform encryptor = cypher.CreateEncryptor();

            byte[] bytesToBeEncrypted = Encoding.UTF8.GetBytes(strin);
            return Convert.ToBase64String(encryptor.TransformFinalBlock(bytesToBeEncrypted, 0,
                bytesToBeEncrypted.Length));
        }
    }
}
