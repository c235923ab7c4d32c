using System;
using System.Security.Cryptography;
using System.Text;

namespace Lanvotia
{
    /// <summary>
    /// One-way transform of the registration text (machine code, expiry date and role).
    /// </summary>
    public class Encrypthelper
    {
        public string EncryptString(string str)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(str));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }
    }
}
