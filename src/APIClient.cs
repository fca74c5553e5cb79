using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
    public class ApiResult
    {
        /// <summary>
        /// True when the server answered with a 2xx status.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The body of the answer; null when no answer came.
        /// </summary>
        public string Result { get; set; }

        /// <summary>
        /// The body, or the error text when there is no body.
        /// </summary>
        public string Raw { get; set; }
    }

    /// <summary>
    /// Posts JSON requests to one server address. A failure gives an unsuccessful result, never an
    /// exception; the static downloads throw on failure.
    /// </summary>
    public class APIClient
    {
        private string _url;

        public APIClient(string url)
        {
            _url = url;
        }

        public ApiResult Call(JObject request)
        {
            ApiResult result = new ApiResult();
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    result.Result = client.UploadString(_url, "POST", request.ToString(Formatting.None));
                    result.Raw = result.Result;
                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                HttpWebResponse response = (ex as WebException)?.Response as HttpWebResponse;
                if (response != null)
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        result.Result = reader.ReadToEnd();
                    }
                }
                result.Raw = string.IsNullOrEmpty(result.Result) ? ex.Message : result.Result;
                Logger.Log2("APIClient call to " + _url + " failed: " + ex.Message, false);
            }
            return result;
        }

        public static string DownloadString(string url)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                return client.DownloadString(url);
            }
        }

        public static byte[] DownloadBytes(string url)
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadData(url);
            }
        }
    }
}
