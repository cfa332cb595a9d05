// Stands in for YouTube's resumable upload service, on loopback, and for Google sign-in: at its
// start it stores the token that the sign-in would leave for the user "user", and it accepts only
// that token. Each received video is kept in the given folder as ID, with its metadata as ID.json.
// Usage: UploadStandIn.exe FOLDER [PORT]; it prints the address for YOUTUBE_BASE_URI.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Newtonsoft.Json.Linq;

namespace UploadStandIn
{
    public static class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 0));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Signs "user" in, starts serving and returns the server's address.</summary>
        public static string Start(string folder, int port)
        {
            string token = Guid.NewGuid().ToString("N");
            new FileDataStore(GoogleWebAuthorizationBroker.Folder).StoreAsync("user", new TokenResponse
            {
                AccessToken = token,
                TokenType = "Bearer",
                ExpiresInSeconds = 3600,
                RefreshToken = Guid.NewGuid().ToString("N"),
                IssuedUtc = DateTime.UtcNow
            }).Wait();

            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            string address = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    Serve(context.Request, context.Response, folder, address, token);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return address;
        }

        static void Serve(HttpListenerRequest request, HttpListenerResponse response, string folder, string address, string token)
        {
            if (request.Headers["Authorization"] != "Bearer " + token)
            {
                response.StatusCode = 401;
            }
            else if (request.HttpMethod == "POST")
            {
                // A new upload session, holding the Video JSON that it was given.
                string id = Guid.NewGuid().ToString("N");
                Stream body = request.Headers["Content-Encoding"] == "gzip"
                    ? new GZipStream(request.InputStream, CompressionMode.Decompress) : request.InputStream;
                using (var json = File.Create(Path.Combine(folder, id + ".json")))
                {
                    body.CopyTo(json);
                }
                response.AddHeader("Location", address + "upload/" + id);
            }
            else
            {
                // One chunk: "Content-Range: bytes FIRST-LAST/TOTAL".
                string id = Path.GetFileName(request.Url.AbsolutePath);
                string video = Path.Combine(folder, id);
                Match range = Regex.Match(request.Headers["Content-Range"], @"bytes (\d+)-\d+/(\d+)");
                long received;
                using (var file = new FileStream(video, FileMode.OpenOrCreate))
                {
                    file.Position = long.Parse(range.Groups[1].Value);
                    request.InputStream.CopyTo(file);
                    received = file.Length;
                }
                if (received < long.Parse(range.Groups[2].Value))
                {
                    response.StatusCode = 308;
                    response.AddHeader("Range", "bytes=0-" + (received - 1));
                }
                else
                {
                    JObject metadata = JObject.Parse(File.ReadAllText(video + ".json"));
                    metadata["id"] = id;
                    string json = metadata.ToString();
                    File.WriteAllText(video + ".json", json);
                    byte[] answer = Encoding.UTF8.GetBytes(json);
                    response.ContentType = "application/json";
                    response.OutputStream.Write(answer, 0, answer.Length);
                }
            }
        }
    }
}
