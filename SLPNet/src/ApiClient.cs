/*
 * Sends JSON requests to the configured API root and turns the replies into objects, using one
 * shared HttpClient and a token held by the single instance. GetAsync and PostAsync both go
 * through apiCall. When auth is requested, apiCall adds the token header. On a 401 or 403 reply it
 * calls DeviceLogin to refresh the token and sends the request once more. DeviceLogin posts
 * without auth, so a failed login cannot trigger another login.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Gartabex;

namespace SLP.Net
{
    public class ApiClient
    {
        public static ApiClient Instance { get; } = new Lazy<ApiClient>(() => new ApiClient()).Value;

        private HttpClient _apiClient;
        private string _token;

        /// <summary>
        /// Returns null without sending anything while no API root is configured. The URI is built
        /// by plain concatenation, which relies on AppConfig keeping the root ending in a slash.
        /// </summary>
        private async Task<string> apiCall(string endpoint, HttpMethod method, string json = null, bool auth = true, bool retry = true)
        {
            if (string.IsNullOrEmpty(AppConfig.Instance.ApiRoot))
                return null;

            string response = null;
            HttpRequestMessage rqm = new HttpRequestMessage()
            {
                Method = method,
                RequestUri = new Uri($"{AppConfig.Instance.ApiRoot}{endpoint}")
            };

            if (!string.IsNullOrWhiteSpace(json))
                rqm.Content = new StringContent(json, Encoding.UTF8, "application/json");

            if (auth)
                rqm.Headers.Add(AppConfig.Instance.TokenHeader, _token);

            HttpResponseMessage rsp = await _apiClient.SendAsync(rqm);

            if (rsp.IsSuccessStatusCode)
                response = await rsp.Content.ReadAsStringAsync();
            else if (auth && retry && ((rsp.StatusCode == HttpStatusCode.Forbidden) || (rsp.StatusCode == HttpStatusCode.Unauthorized)))
            {
                DeviceLogin();
                // Passing retry as false limits the token refresh to one attempt, so a second 401
                // or 403 reaches the throw below.
                response = await apiCall(endpoint, method, json, auth, false);
            }
            else
                throw new HttpRequestException(rsp.ReasonPhrase);

            return response;
        }

        private ApiClient()
        {
            _apiClient = new HttpClient();
            _apiClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        public async Task<T> GetAsync<T>(string endpoint, bool auth = true)
        {
            return (await apiCall(endpoint, HttpMethod.Get, null, auth)).FromJson<T>();
        }

        public async Task<T> PostAsync<T>(string endpoint, string jsonPayload, bool auth = true)
        {
            return (await apiCall(endpoint, HttpMethod.Post, jsonPayload, auth)).FromJson<T>();
        }

        /// <summary>
        /// Blocks until the post finishes. Any failure is swallowed and leaves the previous token
        /// in _token.
        /// </summary>
        public void DeviceLogin()
        {
            try
            {
                _token = PostAsync<string>("api/devices/login",
                                           ClientDevice.Instance.IP.ToJson(),
                                            false)
                                            .Result;
            }
            catch { }
        }
    }
}
