/*
 * Builds request URLs by substituting escaped values into placeholders, and sends blocking GET and
 * POST requests that return the response body as a UTF-8 string. Every Post overload funnels into
 * the three-argument one, which writes an optional form body through Write before Read fetches the
 * response.
 */
using System;
using System.Net;
using System.Text;
using System.IO;

namespace Pandan.Utils
{
    public class HttpUtils
    {
        private HttpUtils() {}

        /// <summary>
        /// Args are read as alternating key/value pairs, and each value replaces "%key%" after
        /// escaping. For example, URL("a?q=%q%", "q", "x y") gives "a?q=x%20y". A trailing key with
        /// no value is ignored, and the foreach casts every arg to string.
        /// </summary>
        public static string URL(string target, params object[] args)
        {
            string lastKey = null;
            foreach (string arg in args)
            {
                if (lastKey != null)
                {
                    target = target.Replace("%" + lastKey + "%", Uri.EscapeDataString(arg));
                    lastKey = null;
                }
                else
                {
                    lastKey = arg;
                }
            }
            return target;
        }

        public static string Post(string url)
        {
            return Post(url, null, null);
        }

        public static string Post(string url, CookieContainer cookies)
        {
            return Post(url, cookies, null);
        }

        public static string Post(string url, string data)
        {
            return Post(url, null, data);
        }

        /// <summary>
        /// With data null no body is written and no content type is set. A null container sends no
        /// cookies.
        /// </summary>
        public static string Post(string url, CookieContainer cookies, string data)
        {
            HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
            webRequest.CookieContainer = cookies;
            webRequest.Method = "POST";
            // The body has to be written before Read calls GetResponse, which sends the request.
            if (data != null) Write(webRequest, Encoding.UTF8.GetBytes(data));
            return Read(webRequest);
        }

        public static string Get(string url)
        {
            return Get(url, null);
        }

        public static string Get(string url, CookieContainer cookies)
        {
            HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
            webRequest.CookieContainer = cookies;
            webRequest.Method = "GET";
            return Read(webRequest);
        }

        private static void Write(HttpWebRequest request, byte[] data)
        {
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            // ContentLength is the byte count, not the character count, and must be set before the
            // stream is opened.
            request.ContentLength = data.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
        }

        private static string Read(HttpWebRequest request)
        {
            string value = null;
            // GetResponse blocks the calling thread and throws WebException on an error status.
            using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
            {
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    value = reader.ReadToEnd();
                    reader.Close();
                    response.Close();
                }
            }
            return value;
        }
    }
}
