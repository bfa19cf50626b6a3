using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Encrypts the secrets that CALLEDOR keeps in its database and configuration (server passwords,
/// login tokens). AES-256 with a product key; the text form is Base64 of IV and cipher text.
/// In the global namespace so that every caller finds it by its simple name.
/// </summary>
public class EncryptDecrypt
{
    private static readonly byte[] s_key = new Rfc2898DeriveBytes("AlmeZo CALLEDOR", Encoding.ASCII.GetBytes("CALLEDOR.EncryptDecrypt"), 1000).GetBytes(32);

    public string NewEncryptStr(string plainText)
    {
        if (string.IsNullOrEmpty(plainText)) return plainText;
        using (Aes aes = Aes.Create())
        using (MemoryStream ms = new MemoryStream())
        {
            aes.Key = s_key;
            ms.Write(aes.IV, 0, aes.IV.Length);
            using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
            {
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                cs.Write(data, 0, data.Length);
            }
            return Convert.ToBase64String(ms.ToArray());
        }
    }

    public string NewDecryptStr(string encryptedText)
    {
        if (string.IsNullOrEmpty(encryptedText)) return encryptedText;
        byte[] data = Convert.FromBase64String(encryptedText);
        using (Aes aes = Aes.Create())
        {
            aes.Key = s_key;
            byte[] iv = new byte[aes.BlockSize / 8];
            Array.Copy(data, iv, iv.Length);
            aes.IV = iv;
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}

// 005's OSCEServerWrapper imports this namespace for EncryptDecrypt, which stands in the global namespace.
namespace EncryptDecryptUtility { }
