// Stand-in for the face SDK detection service (FacelocateDetectionService): /queue_image and /job_status over a real work queue.
using System.Collections.Concurrent;
using System.Drawing;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIns.FaceSdk
{
    public sealed class DetectionQueue
    {
        sealed class Job
        {
            public string Handle;
            public string User;
            public byte[] Image;
            public string FilePath;
            public int Rotation;
            public volatile string Status = "pending";
            public string Reason;
            public object[] Faces;
        }

        /// <summary>Jobs waiting beyond this make /queue_image answer "retry" without a handle.</summary>
        const int Capacity = 256;
        /// <summary>Finished jobs kept for /job_status; the oldest go first.</summary>
        const int Kept = 10000;

        readonly int templateVersion;
        readonly BlockingCollection<Job> waiting = new BlockingCollection<Job>(new ConcurrentQueue<Job>());
        readonly ConcurrentDictionary<string, Job> jobs = new ConcurrentDictionary<string, Job>();
        readonly ConcurrentQueue<string> order = new ConcurrentQueue<string>();
        long sequence;

        public DetectionQueue(int threads, int templateVersion)
        {
            this.templateVersion = templateVersion;
            for (int i = 0; i < Math.Max(1, threads); i++)
                new Thread(Work) { IsBackground = true, Name = "detector-" + i }.Start();
        }

        public Response Handle(Request request)
        {
            if (request.Method != "POST") return null;
            switch (request.Path)
            {
                case "/queue_image": return Enqueue(request.Json);
                case "/job_status": return Status(request.Json);
                default: return null;
            }
        }

        Response Enqueue(JsonNode body)
        {
            if (body == null) return Response.Error(400, "body must be JSON");
            var job = new Job { User = StandInHost.String(body["user"]), Rotation = (int?)body["rotation"] ?? 0 };
            var image = StandInHost.String(body["image"]);
            var url = StandInHost.String(body["url"]);
            if (image != null)
            {
                try { job.Image = Convert.FromBase64String(image); }
                catch (FormatException) { return Response.Error(400, "image is not base64"); }
            }
            else if (url != null && url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                job.FilePath = url.Substring("file:".Length);
            else
                return Response.Error(400, "either image (base64) or url (file:PATH) is required");

            // Queue full: the client waits 1.5 s and asks again.
            if (waiting.Count >= Capacity) return Response.Json(new { retry = true });

            var source = job.Image ?? System.Text.Encoding.UTF8.GetBytes(job.FilePath);
            job.Handle = Convert.ToHexString(SHA256.HashData(source)).Substring(0, 12).ToLowerInvariant() + "-" + Interlocked.Increment(ref sequence);
            jobs[job.Handle] = job;
            order.Enqueue(job.Handle);
            while (order.Count > Kept && order.TryPeek(out var oldest) && jobs.TryGetValue(oldest, out var old) && old.Status != "pending")
            {
                order.TryDequeue(out _);
                jobs.TryRemove(oldest, out _);
            }
            waiting.Add(job);
            return Response.Json(new { handle = job.Handle });
        }

        Response Status(JsonNode body)
        {
            var handles = StandInHost.Strings(body?["handles"]);
            if (handles == null) return Response.Error(400, "handles must be an array");
            var result = handles.Select(handle => jobs.TryGetValue(handle, out var job)
                ? (object)new { handle, status = job.Status, reason = job.Reason, faces = job.Status == "done" ? job.Faces : null }
                : new { handle, status = "invalid", reason = "unknown job handle" });
            return Response.Json(result.ToArray());
        }

        void Work()
        {
            foreach (var job in waiting.GetConsumingEnumerable())
            {
                try
                {
                    using var stream = job.Image != null ? new MemoryStream(job.Image) : (Stream)File.OpenRead(job.FilePath);
                    using var bitmap = new Bitmap(stream);
                    job.Faces = FaceFinder.Find(bitmap, job.Rotation).Select(f => (object)new
                    {
                        id = FaceIds.Make(templateVersion, f.Template),
                        box = new[] { f.Cx, f.Cy, f.Width, f.Height, 0f },
                        quality = f.Quality,
                    }).ToArray();
                    job.Status = "done";
                }
                catch (Exception ex)
                {
                    job.Reason = ex.GetType().Name + ": " + ex.Message;
                    job.Status = "failed";
                }
                finally
                {
                    job.Image = null;
                }
            }
        }
    }

    /// <summary>
    /// A face id carries its template, "VERSION-NONCE-TEMPLATE" (template as base64url), so the recognition process
    /// needs nothing from the detection process but the id the app hands it.
    /// </summary>
    public static class FaceIds
    {
        public static string Make(int version, sbyte[] template)
        {
            var bytes = (byte[])(Array)template;
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            return $"{version}-{nonce}-{Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_')}";
        }

        public static bool TryRead(string id, out int version, out sbyte[] template)
        {
            version = 0;
            template = null;
            var parts = id?.Split('-', 3);
            if (parts == null || parts.Length != 3 || !int.TryParse(parts[0], out version)) return false;
            var text = parts[2].Replace('-', '+').Replace('_', '/');
            text = text.PadRight(text.Length + (4 - text.Length % 4) % 4, '=');
            try { template = (sbyte[])(Array)Convert.FromBase64String(text); }
            catch (FormatException) { return false; }
            return template.Length == FaceFinder.TemplateSide * FaceFinder.TemplateSide;
        }
    }
}
