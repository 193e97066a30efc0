// Shared host for the server stand-ins in stubs/ (face SDK helpers, vendor web APIs, geocoding): a loopback HttpListener loop.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns
{
    public sealed class Request
    {
        public string Method { get; init; }
        /// <summary>Path with a leading '/', unescaped, no query.</summary>
        public string Path { get; init; }
        public NameValueCollection Query { get; init; }
        public NameValueCollection Headers { get; init; }
        public byte[] Body { get; init; }
        /// <summary>http://host:port of the listener that took the request.</summary>
        public string BaseUrl { get; init; }

        public string BodyText => Encoding.UTF8.GetString(Body);

        /// <summary>The body as JSON, or null when it is empty or not JSON.</summary>
        public JsonNode Json
        {
            get
            {
                if (Body.Length == 0) return null;
                try { return JsonNode.Parse(Body); } catch (JsonException) { return null; }
            }
        }
    }

    public sealed class Response
    {
        public int Status { get; init; } = 200;
        public string ContentType { get; init; } = "application/json";
        public byte[] Body { get; init; } = Array.Empty<byte>();

        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

        public static Response Json(object value, int status = 200) =>
            new Response { Status = status, Body = JsonSerializer.SerializeToUtf8Bytes(value, Options) };

        public static Response Error(int status, string message) => Json(new Dictionary<string, string> { ["error"] = message }, status);
    }

    public static class StandInHost
    {
        /// <summary>Value of "--name value" or "--name=value", with the quotes and doubled '&amp;' the SDK manager adds removed.</summary>
        public static string Arg(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string value = null;
                if (args[i] == name && i + 1 < args.Length) value = args[i + 1];
                else if (args[i].StartsWith(name + "=", StringComparison.Ordinal)) value = args[i].Substring(name.Length + 1);
                if (value != null) return value.Trim().Trim('"').Replace("&&", "&");
            }
            return null;
        }

        /// <summary>Listen URLs from --urls (';' separated) or --port, else the given defaults.</summary>
        public static string[] Urls(string[] args, params string[] defaults)
        {
            var urls = Arg(args, "--urls");
            if (!string.IsNullOrEmpty(urls)) return urls.Split(';', StringSplitOptions.RemoveEmptyEntries);
            var port = Arg(args, "--port");
            if (!string.IsNullOrEmpty(port)) return new[] { "http://127.0.0.1:" + int.Parse(port) };
            return defaults;
        }

        /// <summary>Serves until Ctrl+C / SIGTERM. Prints "Listening on URL" per URL once ready.</summary>
        public static void Run(string name, string[] urls, Func<Request, Task<Response>> handler)
        {
            var listener = new HttpListener();
            foreach (var url in urls)
            {
                listener.Prefixes.Add(url.TrimEnd('/') + "/");
                // Same socket, so requests naming the host "localhost" are taken too.
                if (url.Contains("//127.0.0.1:")) listener.Prefixes.Add(url.Replace("//127.0.0.1:", "//localhost:").TrimEnd('/') + "/");
            }
            listener.Start();
            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
            stop.Token.Register(() => { try { listener.Stop(); } catch (ObjectDisposedException) { } });
            foreach (var url in urls) Console.WriteLine($"{name}: Listening on {url.TrimEnd('/')}");
            Console.Out.Flush();

            while (!stop.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (HttpListenerException) { break; }
                catch (InvalidOperationException) { break; }
                _ = Task.Run(() => Serve(ctx, handler));
            }
        }

        static async Task Serve(HttpListenerContext ctx, Func<Request, Task<Response>> handler)
        {
            Response response;
            try
            {
                using var body = new MemoryStream();
                await ctx.Request.InputStream.CopyToAsync(body);
                var local = ctx.Request.LocalEndPoint;
                var request = new Request
                {
                    Method = ctx.Request.HttpMethod,
                    Path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath),
                    Query = ctx.Request.QueryString,
                    Headers = ctx.Request.Headers,
                    Body = body.ToArray(),
                    BaseUrl = $"http://{local.Address}:{local.Port}",
                };
                response = await handler(request) ?? Response.Error(404, "no route for " + request.Method + " " + request.Path);
            }
            catch (Exception ex)
            {
                response = Response.Error(500, ex.Message);
            }
            try
            {
                ctx.Response.StatusCode = response.Status;
                ctx.Response.ContentType = response.ContentType;
                ctx.Response.ContentLength64 = response.Body.Length;
                await ctx.Response.OutputStream.WriteAsync(response.Body);
                ctx.Response.Close();
            }
            catch (Exception)
            {
                // The client went away; nothing to tell it.
            }
        }

        public static string[] Strings(JsonNode node) =>
            node is JsonArray array ? array.Select(n => n?.GetValue<string>()).Where(s => s != null).ToArray() : null;

        public static string String(JsonNode node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }
}
