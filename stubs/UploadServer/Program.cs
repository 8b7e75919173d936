// Stand-in for the web application's upload endpoint that DeskLink posts scans to. Usage:
// dotnet run --project stubs/UploadServer -- <port> [folder]. Listens on 127.0.0.1, accepts
// multipart/form-data POSTs, stores each file and a fields.txt in a new subfolder of the folder
// (default "uploads"), and answers 204 with an ETag of the file's MD5.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace UploadServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = Start(int.Parse(args[0]));
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
            while (listener.IsListening)
            {
                Handle(listener.GetContext(), args.Length > 1 ? args[1] : "uploads");
            }
        }

        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            return listener;
        }

        public static void Handle(HttpListenerContext context, string folder)
        {
            var response = context.Response;
            try
            {
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var contentType = context.Request.ContentType ?? string.Empty;
                int b = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
                if (context.Request.HttpMethod != "POST" || b < 0)
                {
                    response.StatusCode = 400;
                    return;
                }

                var target = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                Directory.CreateDirectory(target);
                var fields = new StringBuilder();
                string etag = null;
                // Everything after boundary= is taken as the boundary, so a further Content-Type
                // parameter after it would become part of the boundary, unlike RFC 2046 parameter
                // parsing.
                foreach (var part in SplitParts(body.ToArray(), contentType.Substring(b + 9).Trim('"')))
                {
                    var headers = part.Headers;
                    var name = HeaderParameter(headers, "name");
                    var fileName = HeaderParameter(headers, "filename");
                    if (fileName == null)
                    {
                        fields.AppendLine(name + "=" + Encoding.UTF8.GetString(part.Data));
                        continue;
                    }

                    File.WriteAllBytes(Path.Combine(target, Path.GetFileName(fileName)), part.Data);
                    etag = Convert.ToHexString(MD5.HashData(part.Data)).ToLowerInvariant();
                }

                File.WriteAllText(Path.Combine(target, "fields.txt"), fields.ToString());
                if (etag == null)
                {
                    response.StatusCode = 400;
                    return;
                }

                response.StatusCode = 204;
                response.Headers["ETag"] = "\"" + etag + "\"";
            }
            finally
            {
                response.Close();
            }
        }

        static string HeaderParameter(string headers, string parameter)
        {
            int start = headers.IndexOf("; " + parameter + "=", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return null;
            }

            start += parameter.Length + 3;
            int end = headers[start] == '"' ? headers.IndexOf('"', start + 1) + 1 : headers.IndexOfAny(new[] { ';', '\r' }, start);
            return headers.Substring(start, (end < 0 ? headers.Length : end) - start).Trim('"');
        }

        static List<(string Headers, byte[] Data)> SplitParts(byte[] body, string boundary)
        {
            var parts = new List<(string, byte[])>();
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            int position = IndexOf(body, delimiter, 0);
            while (position >= 0)
            {
                int start = position + delimiter.Length + 2;
                int next = IndexOf(body, delimiter, start);
                if (next < 0)
                {
                    break;
                }

                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                var headers = Encoding.UTF8.GetString(body, start, headerEnd - start);
                var data = body[(headerEnd + 4)..(next - 2)];
                parts.Add((headers, data));
                position = next;
            }

            return parts;
        }

        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
