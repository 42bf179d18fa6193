/*
 * Stores API keys per provider in one JSON file in the BepInEx config folder. Each value is
 * encrypted with Windows DPAPI in current-user scope and stored as base64. Get decrypts a key on
 * demand and returns "" for a missing or unreadable entry. Save encrypts the key, or removes the
 * entry when the key is empty, and then rewrites the whole file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Newtonsoft.Json.Linq;

namespace FollowerTalk
{
    // Keys are protected by the Windows account instead of being stored in
    // the repository, the config UI, or any other plaintext store.
    internal sealed class KeyStore
    {
        private readonly string path = Path.Combine(Paths.ConfigPath, "FollowerTalk.keys.json");
        private readonly JObject encrypted;

        public KeyStore()
        {
            try { encrypted = File.Exists(path) ? JObject.Parse(File.ReadAllText(path, Encoding.UTF8)) : new JObject(); }
            catch { encrypted = new JObject(); }
        }

        public string Get(string provider)
        {
            try
            {
                JToken token = encrypted[provider];
                string value = token == null ? null : token.Value<string>();
                if (string.IsNullOrEmpty(value)) return "";
                // Only the same Windows user account can unprotect the value; any failure falls
                // through to "".
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch { return ""; }
        }

        public bool Save(string provider, string key, string language, out string error)
        {
            try
            {
                // An empty key removes the provider's entry instead of storing an encrypted empty
                // string.
                if (string.IsNullOrEmpty(key)) encrypted.Remove(provider);
                else
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(key);
                    encrypted[provider] = Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
                }
                // Every save rewrites the whole file with all providers' entries.
                File.WriteAllText(path, encrypted.ToString(), Encoding.UTF8);
                error = "";
                return true;
            }
            catch { error = UiText.Get(language, "key.error"); return false; }
        }
    }
}
