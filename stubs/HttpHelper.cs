// Stand-in for Li.Common (not served here): the two HTTP helpers that TalreDor calls, doing real
// blocking HTTP with HttpClient and JSON with Newtonsoft.
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace Li.Common.Helper
{
    public static class HttpHelper
    {
        private static readonly HttpClient Client = new HttpClient();

        public static string Get(string url)
        {
            return Client.GetStringAsync(url).GetAwaiter().GetResult();
        }

        public static T PostByJson<T>(string url, object obj)
        {
            var content = new StringContent(JsonConvert.SerializeObject(obj), Encoding.UTF8, "application/json");
            var response = Client.PostAsync(url, content).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        }
    }
}
