using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BrideRen.Security
{
    /// <summary>
    /// Client for the killfeed service: write tokens, webhook secrets and the realm an install
    /// belongs to. A refused or failed request gives an empty token, an empty secret or a null
    /// realm and never throws, because the processors call this on their worker threads.
    /// </summary>
    public static class EphemeralTokenManager
    {
        private const string ApiBaseUrl = "https://killfeed.example/api/";

        private static readonly HttpClient s_http = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) };

        public static async Task<string> GetWriteTokenAsync(Guid guid)
        {
            var json = await GetJsonAsync($"getWriteToken.php?guid={guid}");
            return json?["token"]?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// feed is the webhook name: pu_kf, ac_kf or oopsies_kf. The returned secret is read-only.
        /// </summary>
        public static async Task<SecureString> FetchKFWebhook(Guid guid, string feed)
        {
            var json = await GetJsonAsync($"getWebhook.php?guid={guid}&feed={Uri.EscapeDataString(feed)}");
            var secret = new SecureString();
            foreach (char c in json?["url"]?.ToString() ?? string.Empty)
                secret.AppendChar(c);
            secret.MakeReadOnly();
            return secret;
        }

        public static async Task<GuidRealm?> FetchGuidRealm(Guid guid)
        {
            var json = await GetJsonAsync($"getRealm.php?guid={guid}");
            try
            {
                if (json?["realm"] is not JsonNode realm)
                    return null;
                return new GuidRealm
                {
                    Guid = guid,
                    Realm = realm.GetValue<long>(),
                    Name = json["name"]?.ToString() ?? string.Empty,
                    ThumbFile = json["thumb"]?.ToString() ?? string.Empty
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// AES-256-CBC with the SHA-256 of the token as key and a random IV; the result is
        /// base64(IV followed by ciphertext).
        /// </summary>
        public static string EncryptWithToken(string text, string token)
        {
            using var aes = Aes.Create();
            using (var sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(token ?? string.Empty));
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.GenerateIV();

            byte[] plain = Encoding.UTF8.GetBytes(text ?? string.Empty);
            using var encryptor = aes.CreateEncryptor();
            byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        private static async Task<JsonObject?> GetJsonAsync(string relativeUrl)
        {
            try
            {
                using var response = await s_http.GetAsync(ApiBaseUrl + relativeUrl);
                if (!response.IsSuccessStatusCode)
                    return null;
                return JsonNode.Parse(await response.Content.ReadAsStringAsync()) as JsonObject;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
