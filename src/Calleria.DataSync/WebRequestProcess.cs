using System.IO;
using System.Net;
using System.Text;

namespace Calleria.DataSync
{
    public static class WebRequestProcess
    {
        public enum contentType { Json }

        public enum RequestMethod { Get, Post }

        /// <summary>call web API</summary>
        /// <param name="type">content type</param>
        /// <param name="uri">API address</param>
        /// <param name="data">URL arguments added after the address</param>
        /// <param name="method">GET or POST</param>
        /// <param name="body">JSON sent with POST</param>
        /// <returns>response text</returns>
        public static string WebAPIRequest(contentType type, string uri, string data, RequestMethod method, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri + "/" + data);
            request.Method = method.ToString().ToUpper();
            request.ContentType = "application/json; charset=utf-8";
            if (method == RequestMethod.Post)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
