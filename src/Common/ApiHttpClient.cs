using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using LantaNex.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LantaNex.Common
{
    /// <summary>
    /// Client of the launcher API, one per token: POST /auth trades an API key for a token, GET
    /// /launcher/actions returns the token's org menu.
    /// </summary>
    internal class ApiHttpClient
    {
        private readonly string apiUrl;
        private readonly HttpClient http = new HttpClient();

        public ApiHttpClient(string apiUrl, string token)
        {
            this.apiUrl = apiUrl.TrimEnd('/');
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// {"token", "expires_in", "org_id", "org_name"} for an accepted key; null when the API
        /// refuses it.
        /// </summary>
        public static JObject Authenticate(string apiUrl, string apiKey, string pcc)
        {
            using (HttpClient client = new HttpClient())
            {
                string body = new JObject { { "api_key", apiKey }, { "pcc", pcc } }.ToString(Formatting.None);
                HttpResponseMessage response = client.PostAsync(apiUrl.TrimEnd('/') + "/auth",
                    new StringContent(body, Encoding.UTF8, "application/json")).Result;
                if (response.StatusCode == HttpStatusCode.Unauthorized) return null;
                return JObject.Parse(response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>Throws UnauthorizedAccessException when the API refuses the token.</summary>
        public List<LauncherActionGroup> GetLauncherActions()
        {
            HttpResponseMessage response = http.GetAsync(apiUrl + "/launcher/actions").Result;
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("The launcher API refused the token");
            return JsonConvert.DeserializeObject<List<LauncherActionGroup>>(
                response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
        }
    }
}
