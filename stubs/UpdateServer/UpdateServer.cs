// Stand-in for the update web API and its package store, which can't be had here.
// Usage: UpdateServer <port> <root folder>; listens on 127.0.0.1 only.
// The root holds release/<version>/ and stage/<version>/ folders of client files.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrinoNor.Updater.Stubs
{
    /// <summary>
    /// Serves two kinds of request on loopback from a background loop that Start begins. The API
    /// path answers with a JSON string "&lt;channel&gt;/&lt;newest version&gt;.zip": the channel is
    /// stage when stageEnabled parses as true and release otherwise.
    /// /packages/&lt;channel&gt;/&lt;version&gt;.zip zips that folder in memory and flips the
    /// lowest bit of every byte. Anything else gets 404, and a thrown exception gets 500.
    /// </summary>
    public static class UpdateServer
    {
        const string ApiPath = "/api/UpdaterApi/GetLatestFacebookPlannerClientBlobUrl2";

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("Update server on http://127.0.0.1:" + args[0] + "/ serving " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string root)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    try
                    {
                        Answer(context, root);
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine(exc);
                        context.Response.StatusCode = 500;
                    }
                    context.Response.Close();
                }
            });
            return listener;
        }

        static void Answer(HttpListenerContext context, string root)
        {
            var response = context.Response;
            // A base URL that ends with '/' makes the updater ask for '//api/...'.
            string path = "/" + context.Request.Url!.AbsolutePath.TrimStart('/');
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.RawUrl);

            if (path == ApiPath)
            {
                bool.TryParse(context.Request.QueryString["stageEnabled"], out bool stage);
                string channel = stage ? "stage" : "release";
                string? version = NewestVersion(Path.Combine(root, channel));
                if (version != null)
                {
                    Send(response, Encoding.ASCII.GetBytes("\"" + channel + "/" + version + ".zip\""), "application/json");
                    return;
                }
            }
            else if (path.StartsWith("/packages/") && path.EndsWith(".zip"))
            {
                // <channel>/<version>.zip
                string[] parts = path.Substring("/packages/".Length, path.Length - "/packages/".Length - ".zip".Length).Split('/');
                string folder = Path.Combine(root, parts[0], parts[parts.Length - 1]);
                if (parts.Length == 2 && (parts[0] == "release" || parts[0] == "stage") && Directory.Exists(folder))
                {
                    var zipped = new MemoryStream();
                    ZipFile.CreateFromDirectory(folder, zipped);
                    byte[] package = zipped.ToArray();
                    for (int i = 0; i < package.Length; i++)
                    {
                        package[i] ^= 1;
                    }
                    Send(response, package, "application/octet-stream");
                    return;
                }
            }
            response.StatusCode = 404;
        }

        static string? NewestVersion(string channelFolder)
        {
            if (!Directory.Exists(channelFolder))
            {
                return null;
            }
            return Directory.GetDirectories(channelFolder)
                .Select(Path.GetFileName)
                .OrderBy(name => Version.TryParse(name, out Version? version) ? version : new Version())
                .ThenBy(name => name, StringComparer.Ordinal)
                .LastOrDefault();
        }

        static void Send(HttpListenerResponse response, byte[] body, string contentType)
        {
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
