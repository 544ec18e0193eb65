/*
 * Encrypts and decrypts the connection string kept in the configuration file with AES. The key is
 * derived by PBKDF2 with 1000 iterations from a fixed passphrase and salt, so every run and
 * machine derives the same key. The stored text is the Base64 of a random IV followed by the
 * ciphertext.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DrateVio.Virtual.OpenAccess
{
    /// <summary>
    /// Criptografia da string de conexão gravada no arquivo de configuração (AES, texto em Base64)
    /// </summary>
    public class Krypto
    {
        private static readonly byte[] Sal = Encoding.ASCII.GetBytes("DrateVio.Virtual.OpenAccess");

        public string ConnectionStringEncrypt(string pTexto)
        {
            using (Aes aes = CriarAes())
            using (MemoryStream saida = new MemoryStream())
            {
                // The IV goes ahead of the ciphertext so decryption can recover it.
                // ConnectionStringDecrypt takes its length from BlockSize, which is 16 bytes for
                // AES.
                saida.Write(aes.IV, 0, aes.IV.Length);
                using (CryptoStream cripto = new CryptoStream(saida, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] dados = Encoding.UTF8.GetBytes(pTexto);
                    cripto.Write(dados, 0, dados.Length);
                }
                // The CryptoStream is disposed first, which writes the final padded block, so
                // ToArray holds the complete ciphertext.
                return Convert.ToBase64String(saida.ToArray());
            }
        }

        public string ConnectionStringDecrypt(string pTextoCriptografado)
        {
            byte[] dados = Convert.FromBase64String(pTextoCriptografado);
            using (Aes aes = CriarAes())
            {
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(dados, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decifrador = aes.CreateDecryptor())
                {
                    byte[] texto = decifrador.TransformFinalBlock(dados, iv.Length, dados.Length - iv.Length);
                    return Encoding.UTF8.GetString(texto);
                }
            }
        }

        private static Aes CriarAes()
        {
            Aes aes = Aes.Create();
            using (Rfc2898DeriveBytes chave = new Rfc2898DeriveBytes("AvaConnection", Sal, 1000))
                aes.Key = chave.GetBytes(32);
            return aes;
        }
    }
}
