/*
 * Sends HTTP requests and returns the response body as a string. Each public method builds its
 * request through CreateRequest, which sets the method, the caller's headers and optional gzip
 * decompression. The request then goes to Send with an encoded body, or none for GET; Send writes
 * the body, waits for the response and reads it whole. Form posts encode fields as URL-escaped
 * pairs, and uploads build a multipart body in memory first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace BrilaLix.hyperDroid.Common
{
    // A class rather than a namespace: the callers name it as HTTP.Client from beside `using BrilaLix.hyperDroid.Common;`.
    public static class HTTP
    {
        public static class Client
        {
            public static string Get(string url, Dictionary<string, string> headers, bool gzip)
            {
                return Send(CreateRequest(url, "GET", headers, gzip), null);
            }

            // form-urlencoded fields
            public static string Post(string url, Dictionary<string, string> data, Dictionary<string, string> headers, bool gzip, int timeout)
            {
                HttpWebRequest request = CreateRequest(url, "POST", headers, gzip);
                // The timeout is in milliseconds.
                request.Timeout = timeout;
                request.ContentType = "application/x-www-form-urlencoded";
                // Keys and values are percent-escaped and joined with '&', and a null value is
                // sent as empty: a = "x y" and b = null give a=x%20y&b=.
                string body = string.Join("&", data.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
                return Send(request, Encoding.UTF8.GetBytes(body));
            }

            // multipart/form-data: the fields, then the file as the part "file"
            public static string HTTPGaeFileUploader(string url, Dictionary<string, string> data, Dictionary<string, string> headers,
                string filePath, string contentType, bool gzip)
            {
                // The boundary is a run of dashes plus the current tick count in hex, so it
                // differs between calls. Every part below opens with it, and the body closes with
                // the same boundary followed by two dashes.
                string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
                HttpWebRequest request = CreateRequest(url, "POST", headers, gzip);
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                // The whole body is assembled in memory because Send must know its length before
                // writing it.
                MemoryStream body = new MemoryStream();
                foreach (KeyValuePair<string, string> field in data)
                {
                    WriteText(body, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, field.Key, field.Value));
                }
                WriteText(body, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n",
                    boundary, Path.GetFileName(filePath), contentType));
                // the log file is still open for writing by the Logger
                using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    file.CopyTo(body);
                }
                WriteText(body, string.Format("\r\n--{0}--\r\n", boundary));
                return Send(request, body.ToArray());
            }

            private static HttpWebRequest CreateRequest(string url, string method, Dictionary<string, string> headers, bool gzip)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> header in headers)
                    {
                        // The indexer sets or replaces each header. Headers that .NET reserves for
                        // properties, such as Content-Type or User-Agent, cannot be set this way
                        // and throw.
                        request.Headers[header.Key] = header.Value;
                    }
                }
                if (gzip)
                {
                    request.AutomaticDecompression = DecompressionMethods.GZip;
                }
                return request;
            }

            private static void WriteText(Stream stream, string text)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
            }

            private static string Send(HttpWebRequest request, byte[] body)
            {
                if (body != null)
                {
                    // ContentLength has to be set before GetRequestStream is called.
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                // GetResponse throws WebException for error statuses, so callers get an exception
                // rather than the error page's text.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
