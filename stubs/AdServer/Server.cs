// Stands in for the ad network's server so that the SDK can run here.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AdServer
{
    public sealed class Request
    {
        public string Method, Path, Query, Body;

        public override string ToString()
        {
            return $"{Method} {Path}{(Query.Length > 0 ? "?" + Query : "")} {Body}".TrimEnd();
        }
    }

    public sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string root;
        readonly byte[] video, endCard;

        public string ApiEndpoint { get; }
        public int Sleep { get; set; }
        public bool Expired { get; set; }
        public bool Streaming { get; set; }
        public int StreamingDelay { get; set; }
        public bool OptIn { get; set; } = true;
        public int UpdateDelay { get; set; } = 3600;
        public bool HoldReports { get; set; }
        public List<Request> Requests { get; } = new List<Request>();
        public event Action<Request> Received;

        public Server(int port)
        {
            root = $"http://127.0.0.1:{port}";
            ApiEndpoint = root + "/api/v3";
            var mvhd = new byte[100];
            BinaryPrimitives.WriteInt32BigEndian(mvhd.AsSpan(12), 1000);
            BinaryPrimitives.WriteInt32BigEndian(mvhd.AsSpan(16), 3000);
            video = Box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\u0002\0isommp41")).Concat(Box("moov", Box("mvhd", mvhd))).ToArray();
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("index.html").Open()))
            {
                writer.Write("<!DOCTYPE html><html><body><h1>Example</h1>" + string.Concat(new[] { "download", "close", "replay", "privacy" }.Select(a => $"<button onclick=\"window.actionClicked('{a}')\">{a}</button>")) + "</body></html>");
            }
            endCard = zip.ToArray();
            listener.Prefixes.Add(root + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        static byte[] Box(string type, byte[] body)
        {
            var box = new byte[8 + body.Length];
            BinaryPrimitives.WriteInt32BigEndian(box, box.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, box, 4);
            body.CopyTo(box, 8);
            return box;
        }

        async Task Answer(HttpListenerContext context)
        {
            var req = context.Request;
            var resp = context.Response;
            var r = new Request { Method = req.HttpMethod, Path = req.Url.AbsolutePath, Query = req.Url.Query.TrimStart('?') };
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
            {
                r.Body = await reader.ReadToEndAsync();
            }
            lock (Requests)
            {
                Requests.Add(r);
            }
            Received?.Invoke(r);
            while (HoldReports && r.Path.EndsWith("/reportAd"))
            {
                await Task.Delay(100);
            }
            byte[] data = null;
            if (r.Method == "POST")
            {
                string id = Guid.NewGuid().ToString();
                long Expiry(bool passed) => DateTimeOffset.UtcNow.Add(passed ? TimeSpan.FromHours(-1) : TimeSpan.FromDays(1)).ToUnixTimeMilliseconds();
                object answer = r.Path.Substring(Math.Min(r.Path.Length, 7)) switch
                {
                    "/new" or "/reportAd" or "/sessionStart" or "/sessionEnd" => new { },
                    "/config" => new { connection = "wifi", threshold = 1000, bufferStreamingWait = 1500, updateDelay = UpdateDelay, optIn = OptIn },
                    "/requestAd" when Sleep > 0 => new { sleep = Sleep },
                    "/requestAd" => new
                    {
                        id,
                        campaign = "campaign-1",
                        app_id = AppId(r.Body),
                        url = root + "/ads/video.mp4",
                        postBundle = root + "/ads/endcard.zip?v=1",
                        expiry = Expiry(Expired),
                        showClose = 1,
                        showCloseIncentivized = 2,
                        callToActionUrl = root + "/click",
                        callToActionDest = "https://www.microsoft.com/en-us/store/apps/example/9NBLGGH4R315",
                        cta_overlay = new { enabled = true, time_enabled = 1, time_show = 1, show_onclick = false },
                        delay = 0,
                        tpat = new
                        {
                            play_percentage = new[] { 0, 25, 50, 75, 100 }.Select(c => new { checkpoint = c / 100.0, urls = new[] { $"{root}/tpat/play{c}?t=%timestamp%" } }),
                            mute = new[] { root + "/tpat/mute?t=%timestamp%" },
                            unmute = new[] { root + "/tpat/unmute?t=%timestamp%" },
                            postroll_view = new[] { root + "/tpat/postroll_view" },
                            postroll_click = new[] { root + "/tpat/postroll_click" },
                            video_close = new[] { root + "/tpat/video_close?t=%timestamp%" }
                        }
                    },
                    "/requestStreamingAd" when Streaming => new { shouldStream = true, id, url = $"{root}/ads/stream.mp4?id={id}", expiry = Expiry(false), campaign = "campaign-1", app_id = AppId(r.Body) },
                    "/requestStreamingAd" => new { shouldStream = false },
                    _ => null
                };
                if (!r.Path.StartsWith("/api/v3/") || answer == null)
                {
                    resp.StatusCode = 404;
                }
                else
                {
                    resp.ContentType = "application/json";
                    data = JsonSerializer.SerializeToUtf8Bytes(answer);
                }
            }
            else if (r.Path == "/ads/video.mp4" || r.Path == "/ads/stream.mp4" || r.Path == "/ads/endcard.zip")
            {
                if (r.Path == "/ads/stream.mp4")
                {
                    await Task.Delay(StreamingDelay);
                }
                data = r.Path.EndsWith(".zip") ? endCard : video;
                resp.ContentType = r.Path.EndsWith(".zip") ? "application/zip" : "video/mp4";
                string range = req.Headers["Range"];
                if (range != null && range.StartsWith("bytes=") && int.TryParse(range.Substring(6).TrimEnd('-'), out int start) && start >= 0 && start < data.Length)
                {
                    resp.StatusCode = 206;
                    resp.AddHeader("Content-Range", $"bytes {start}-{data.Length - 1}/{data.Length}");
                    data = data[start..];
                }
            }
            if (data != null)
            {
                resp.ContentLength64 = data.Length;
                await resp.OutputStream.WriteAsync(data);
            }
            resp.Close();
        }

        static string AppId(string body)
        {
            try
            {
                using var json = JsonDocument.Parse(body);
                foreach (var name in new[] { "app_id", "pubAppId" })
                {
                    if (json.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    {
                        return value.GetString();
                    }
                }
            }
            catch (JsonException)
            {
            }
            return "app";
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
