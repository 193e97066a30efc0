// Stand-in for the face SDK recognition service (FacelocateRecognitionService): users, faces, subjects, suspects, clusters and change polling.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns.FaceSdk
{
    public sealed class RecognitionStore
    {
        public sealed class FaceEntry
        {
            public string Id { get; set; }
            public int Version { get; set; }
            public sbyte[] Template { get; set; }
            public string Subject { get; set; }
            public HashSet<string> Rejected { get; set; } = new HashSet<string>();
            // Last state this face was reported with: cluster, suspect, subject.
            public string Cluster { get; set; }
            public string Suspect { get; set; }
        }

        public sealed class UserEntry
        {
            public string Key { get; set; }
            public float Threshold { get; set; }
            public bool Open { get; set; }
            public Dictionary<string, FaceEntry> Faces { get; set; } = new Dictionary<string, FaceEntry>();
            public HashSet<string> Changed { get; set; } = new HashSet<string>();
            internal TaskCompletionSource ChangeSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public const float MinThreshold = 0, MaxThreshold = 10;

        readonly object gate = new object();
        readonly string storeFile;
        readonly float defaultThreshold;
        Dictionary<string, UserEntry> users = new Dictionary<string, UserEntry>();

        /// <summary>storeFile may be null (nothing kept between runs).</summary>
        public RecognitionStore(string storeFile, float defaultThreshold)
        {
            this.storeFile = storeFile;
            this.defaultThreshold = defaultThreshold;
            if (storeFile != null && File.Exists(storeFile))
                users = JsonSerializer.Deserialize<Dictionary<string, UserEntry>>(File.ReadAllText(storeFile)) ?? users;
        }

        public async Task<Response> Handle(Request request)
        {
            if (request.Method != "POST") return null;
            var body = request.Json;
            if (body == null) return Response.Error(400, "body must be JSON");
            string userId = StandInHost.String(body["user"]);
            string key = request.Headers["x-fb-dbkey"];

            if (request.Path == "/wait_for_changes") return await WaitForChanges(userId, key, (int?)body["timeout"]);

            lock (gate)
            {
                if (request.Path == "/create_user")
                {
                    if (string.IsNullOrEmpty(userId)) return Response.Error(400, "user is required");
                    if (users.TryGetValue(userId, out var existing))
                    {
                        if (existing.Key != key) return Response.Error(403, "wrong database key");
                        existing.Open = true;
                        return Response.Error(409, "user exists");
                    }
                    users[userId] = new UserEntry { Key = key, Threshold = defaultThreshold, Open = true };
                    Save();
                    return Response.Json(new { user = userId });
                }

                if (string.IsNullOrEmpty(userId) || !users.TryGetValue(userId, out var user)) return Response.Error(404, "unknown user");
                if (user.Key != key) return Response.Error(403, "wrong database key");

                var faceIds = StandInHost.Strings(body["faces"]);
                var subjects = StandInHost.Strings(body["subjects"]);
                var subject = StandInHost.String(body["subject"]);
                var missing = faceIds?.Where(id => !user.Faces.ContainsKey(id)).ToArray() ?? Array.Empty<string>();

                Response response;
                switch (request.Path)
                {
                    case "/close_user":
                        user.Open = false;
                        response = Ok();
                        break;

                    case "/add_faces":
                        if (faceIds == null) return Response.Error(400, "faces is required");
                        var unreadable = new List<string>();
                        foreach (var id in faceIds)
                        {
                            if (!FaceIds.TryRead(id, out var version, out var template)) { unreadable.Add(id); continue; }
                            if (!user.Faces.TryGetValue(id, out var face))
                                user.Faces[id] = face = new FaceEntry { Id = id, Version = version, Template = template };
                            if (subject != null) face.Subject = subject;
                            user.Changed.Add(id);
                        }
                        response = unreadable.Count == 0 ? Ok() : Response.Error(400, "faces without a template: " + string.Join(",", unreadable));
                        break;

                    case "/set_subject":
                        if (subject == null) return Response.Error(400, "subject is required");
                        if (missing.Length > 0) return NotFound(missing);
                        foreach (var face in Select(user, faceIds, subjects)) { face.Subject = subject; user.Changed.Add(face.Id); }
                        response = Ok();
                        break;

                    case "/reset_subject":
                        if (missing.Length > 0) return NotFound(missing);
                        foreach (var face in Select(user, faceIds, null)) { face.Subject = null; user.Changed.Add(face.Id); }
                        response = Ok();
                        break;

                    case "/merge_subjects":
                        if (subject == null || subjects == null) return Response.Error(400, "subjects and subject are required");
                        foreach (var face in Select(user, null, subjects)) { face.Subject = subject; user.Changed.Add(face.Id); }
                        response = Ok();
                        break;

                    case "/delete_subjects":
                        foreach (var face in Select(user, null, subjects)) { face.Subject = null; user.Changed.Add(face.Id); }
                        response = Ok();
                        break;

                    case "/delete_faces":
                        if (missing.Length > 0) return NotFound(missing);
                        foreach (var id in faceIds ?? Array.Empty<string>()) { user.Faces.Remove(id); user.Changed.Remove(id); }
                        response = Ok();
                        break;

                    case "/reject_suspect":
                        if (subject == null || faceIds == null) return Response.Error(400, "subject and faces are required");
                        if (missing.Length > 0) return NotFound(missing);
                        var already = faceIds.Where(id => user.Faces[id].Rejected.Contains(subject)).ToArray();
                        if (already.Length == faceIds.Length && already.Length > 0) return Response.Error(403, "suspect already rejected");
                        foreach (var id in faceIds) { user.Faces[id].Rejected.Add(subject); user.Changed.Add(id); }
                        response = Ok();
                        break;

                    case "/undo_reject":
                        if (missing.Length > 0) return NotFound(missing);
                        foreach (var id in faceIds ?? Array.Empty<string>()) { user.Faces[id].Rejected.Clear(); user.Changed.Add(id); }
                        response = Ok();
                        break;

                    case "/set_threshold":
                        var threshold = (float?)body["threshold"];
                        if (threshold.HasValue) user.Threshold = Math.Clamp(threshold.Value, MinThreshold, MaxThreshold);
                        response = ThresholdResponse(user);
                        break;

                    case "/get_threshold":
                        return ThresholdResponse(user);

                    case "/get_faces":
                        if (missing.Length > 0) return NotFound(missing);
                        Recompute(user);
                        var suspects = StandInHost.Strings(body["suspects"]);
                        IEnumerable<FaceEntry> found = faceIds == null && subjects == null && suspects == null ? user.Faces.Values : Enumerable.Empty<FaceEntry>();
                        if (faceIds != null) found = found.Concat(faceIds.Select(id => user.Faces[id]));
                        if (subjects != null) found = found.Concat(user.Faces.Values.Where(f => f.Subject != null && subjects.Contains(f.Subject)));
                        if (suspects != null) found = found.Concat(user.Faces.Values.Where(f => f.Suspect != null && suspects.Contains(f.Suspect)));
                        return Response.Json(found.Distinct().Select(Describe).ToArray());

                    case "/get_template_distribution":
                        var target = (int?)body["target_version"];
                        return Response.Json(new
                        {
                            distribution = user.Faces.Values.GroupBy(f => f.Version).OrderBy(g => g.Key).Select(g => new[] { g.Key, g.Count() }).ToArray(),
                            faces = target.HasValue ? user.Faces.Values.Where(f => f.Version == target.Value).Select(f => f.Id).ToArray() : null,
                        });

                    default:
                        return null;
                }
                Recompute(user);
                Save();
                return response;
            }
        }

        static Response Ok() => Response.Json(new { ok = true });
        static Response NotFound(string[] ids) => Response.Error(404, "unknown faces: " + string.Join(",", ids));
        static Response ThresholdResponse(UserEntry user) =>
            Response.Json(new { min = MinThreshold, max = MaxThreshold, threshold = user.Threshold, dynamic = false });

        static object Describe(FaceEntry f) => new { face = f.Id, cluster = f.Cluster, suspect = f.Suspect, subject = f.Subject };

        static IEnumerable<FaceEntry> Select(UserEntry user, string[] faceIds, string[] subjects)
        {
            var result = new List<FaceEntry>();
            if (faceIds != null) result.AddRange(faceIds.Select(id => user.Faces[id]));
            if (subjects != null) result.AddRange(user.Faces.Values.Where(f => f.Subject != null && subjects.Contains(f.Subject)));
            return result.Distinct().ToList();
        }

        /// <summary>
        /// Faces without a subject get as suspect the subject whose best face scores highest, at or above the user's
        /// threshold and not rejected for that face; those of them that score at or above the threshold with each other
        /// (single link, two faces or more) share a cluster named after the smallest face id in it. Faces whose state
        /// changes are queued for /wait_for_changes.
        /// </summary>
        void Recompute(UserEntry user)
        {
            var labelled = user.Faces.Values.Where(f => f.Subject != null).ToList();
            var open = user.Faces.Values.Where(f => f.Subject == null).ToList();
            var suspects = new Dictionary<FaceEntry, string>();
            foreach (var face in open)
            {
                var best = labelled.Where(l => !face.Rejected.Contains(l.Subject))
                    .Select(l => (l.Subject, Score: FaceFinder.Score(face.Template, l.Template)))
                    .Where(m => m.Score >= user.Threshold)
                    .OrderByDescending(m => m.Score).FirstOrDefault();
                suspects[face] = best.Subject;
            }

            var parent = open.ToDictionary(f => f, f => f);
            FaceEntry Root(FaceEntry f) => parent[f] == f ? f : parent[f] = Root(parent[f]);
            for (int i = 0; i < open.Count; i++)
                for (int j = i + 1; j < open.Count; j++)
                    if (FaceFinder.Score(open[i].Template, open[j].Template) >= user.Threshold) parent[Root(open[i])] = Root(open[j]);
            var clusters = open.GroupBy(Root).Where(g => g.Count() > 1)
                .SelectMany(g =>
                {
                    var name = "c" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(g.Select(f => f.Id).Min(StringComparer.Ordinal)))).Substring(0, 12).ToLowerInvariant();
                    return g.Select(f => (f, name));
                })
                .ToDictionary(p => p.f, p => p.name);

            foreach (var face in user.Faces.Values)
            {
                var suspect = face.Subject == null ? suspects[face] : null;
                var cluster = face.Subject == null && clusters.TryGetValue(face, out var c) ? c : null;
                if (suspect != face.Suspect || cluster != face.Cluster) user.Changed.Add(face.Id);
                face.Suspect = suspect;
                face.Cluster = cluster;
            }
            if (user.Changed.Count > 0) user.ChangeSignal.TrySetResult();
        }

        /// <summary>Answers the faces changed since the last call at once, or waits for a change up to timeout seconds.</summary>
        async Task<Response> WaitForChanges(string userId, string key, int? timeoutSeconds)
        {
            Task signal;
            lock (gate)
            {
                if (userId == null || !users.TryGetValue(userId, out var user)) return Response.Error(404, "unknown user");
                if (user.Key != key) return Response.Error(403, "wrong database key");
                if (user.Changed.Count == 0)
                {
                    if (user.ChangeSignal.Task.IsCompleted) user.ChangeSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    signal = user.ChangeSignal.Task;
                }
                else signal = Task.CompletedTask;
            }
            await Task.WhenAny(signal, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds ?? 30)));
            lock (gate)
            {
                var user = users[userId];
                var changed = user.Changed.Where(user.Faces.ContainsKey).Select(id => Describe(user.Faces[id])).ToArray();
                user.Changed.Clear();
                Save();
                return Response.Json(changed);
            }
        }

        void Save()
        {
            if (storeFile == null) return;
            var temp = storeFile + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(users));
            File.Move(temp, storeFile, true);
        }
    }
}
