/*
 * Encrypts strings with AES and wraps the result in a self-contained token. encrypt pads or cuts
 * the secret to a 16-character key and draws a fresh 16-character IV. It then encrypts the JSON
 * {"v": val} and encodes a JSON object that holds the encoded IV and the Base64 ciphertext.
 * decrypt reverses these steps with a key built from the same secret. The one-argument overloads
 * use the configured secret. aesEncrypt and aesDecrypt take the key and IV as UTF-8 strings and
 * keep the Aes.Create defaults for mode and padding.
 */
using Allelor.Core.Ioc;
using Allelor.Core.Support;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace Allelor.Core.Services
{

    [AllelorComponent()]
    public class DataSafetyService
    {
        /// <summary>
        /// The secret of the one-argument encrypt and decrypt.
        /// </summary>
        [AllelorSettingValue("allelor:safety:secret")]
        public string secret { get; set; }

        /// <summary>
        /// Forces the secret to 16 characters, giving an AES-128 key when ASCII. Longer input is
        /// cut. Shorter input is padded with "A", "B", ... e.g. "allelor" (8) becomes
        /// "allelorABCDEFGH". Multi-byte characters yield more than 16 UTF-8 bytes, and Aes
        /// rejects key lengths other than 16, 24 or 32.
        /// </summary>
        private string createSecret(string secret)
        {
            int len = secret.Length;
            if (secret.Length > 16)
            {
                return secret.Substring(0, 16);
            }
            else
            {
                int diff = 16 - len;
                StringBuilder sb = new StringBuilder();
                for (var i = 0; i < diff; i++)
                {
                    sb.Append((char)('A' + i));
                }
                return secret + sb.ToString();
            }


        }
        public string aesEncrypt(string input, string key, string iv)
        {
            // The key bytes must number 16, 24 or 32 and the IV bytes 16, or CreateEncryptor
            // throws.
            var keyBytes = Encoding.UTF8.GetBytes(key);
            var ivBytes = Encoding.UTF8.GetBytes(iv);
            using (Aes aesAlg = Aes.Create())
            {
                using (var encryptor = aesAlg.CreateEncryptor(keyBytes, ivBytes))
                {
                    using (var msEncrypt = new MemoryStream())
                    {
                        using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        using (var swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(input);
                        }
                        // This read comes only after the inner using blocks close, because
                        // disposing the CryptoStream writes the final padded block into the memory
                        // stream.
                        return Convert.ToBase64String(msEncrypt.ToArray());
                    }

                }
            }
        }
        public string aesDecrypt(string cipherText, string key,string iv)
        {
            // Text that is not valid Base64 throws FormatException here. A wrong key or IV
            // typically fails at padding removal with a CryptographicException.
            var encryptedData = Convert.FromBase64String(cipherText);
            var ivBytes = Encoding.UTF8.GetBytes(iv);
            var keyBytes = Encoding.UTF8.GetBytes(key);
            using (Aes aesAlg = Aes.Create())
            {
                using (var decryptor = aesAlg.CreateDecryptor(keyBytes, ivBytes))
                {
                    using (var msDecrypt = new MemoryStream(encryptedData))
                    {
                        using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        using (var srDecrypt = new StreamReader(csDecrypt))
                        {
                            return srDecrypt.ReadToEnd();
                        }

                    }
                }
            }
        }
        public string encrypt(string val,string secret)
        {
            string key = createSecret(secret);
            // The IV contains only letters and digits, so its UTF-8 form is exactly the 16 bytes
            // AES needs. Drawing a new IV on each call makes equal inputs encrypt to different
            // tokens.
            string iv = Tools.createRandomString(16);
            // Wrapping the value under the key "v" lets decrypt read it back by name after
            // decryption.
            var valD = new Dictionary<string, object>() { { "v", val } };
            // The IV is stored beside the ciphertext because decrypt must use the same IV that was
            // used here.
            var data = new Dictionary<string, object>() { { "iv", iv.encodeBase64() },{ "value", this.aesEncrypt(JsonConvert.SerializeObject(valD),key,iv)} };
            return JsonConvert.SerializeObject(data).encodeBase64();
        }
        public string encrypt(string val)
        {
              return  this.encrypt(val, secret);
        }
        public string decrypt(string value, string secret)
        {
            string key = createSecret(secret);
            // Expects a token built by encrypt; if the iv or value entry is missing, the
            // dictionary indexer throws KeyNotFoundException.
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(value.decodeBase64());
            var iv = data["iv"].ToString().decodeBase64();
            var encryptedData = data["value"].ToString();
            // The key must come from the same secret that encrypt used; createSecret gives the
            // same 16 characters for the same input.
            var jsonData = aesDecrypt(encryptedData, key, iv);
            var valD= JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);
            return valD["v"].ToString();
        }
        public string decrypt(string val)
        {
            return this.decrypt(val, secret);
        }
    }
}
