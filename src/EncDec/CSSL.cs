using System;
using System.Security.Cryptography;
using System.Text;

namespace EncDec
{
    /// <summary>
    /// The users' password cipher: Triple DES (ECB, PKCS7) keyed with the MD5 of the key text,
    /// ciphertext as Base64.
    /// </summary>
    public class CSSL
    {
        public string Decrypt(string cipherText, string key)
        {
            using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
            using (TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider())
            {
                des.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.PKCS7;
                byte[] dados = Convert.FromBase64String(cipherText);
                using (ICryptoTransform t = des.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(t.TransformFinalBlock(dados, 0, dados.Length));
                }
            }
        }
    }
}
