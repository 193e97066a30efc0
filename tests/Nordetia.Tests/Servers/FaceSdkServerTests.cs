// Tests for the face SDK stand-in (stubs/FaceSdkServer), sent the JSON FaceDetectionApi / FaceRecognitionApi send.
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Nordetia.Tests.Servers
{
    public class FaceSdkServerTests : IDisposable
    {
        readonly string folder = Directory.CreateTempSubdirectory("facesdk").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>A JPEG with skin-coloured ellipses on blue; pattern 0 has two eyes and a mouth, pattern 1 a bar and a nose.</summary>
        string Photo(string name, params (int X, int Y, int W, int H, int Pattern)[] faces)
        {
            var path = Path.Combine(folder, name);
            using var bitmap = new Bitmap(800, 600);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.FromArgb(40, 90, 160));
                using var skin = new SolidBrush(Color.FromArgb(224, 172, 140));
                using var dark = new SolidBrush(Color.FromArgb(40, 30, 30));
                foreach (var (x, y, w, h, pattern) in faces)
                {
                    g.FillEllipse(skin, x, y, w, h);
                    if (pattern == 0)
                    {
                        g.FillEllipse(dark, x + w / 4 - w / 12, y + h / 3, w / 6, h / 10);
                        g.FillEllipse(dark, x + 3 * w / 4 - w / 12, y + h / 3, w / 6, h / 10);
                        g.FillRectangle(dark, x + w / 3, y + 2 * h / 3, w / 3, h / 14);
                    }
                    else
                    {
                        g.FillRectangle(dark, x + w / 5, y + h / 4, 3 * w / 5, h / 12);
                        g.FillEllipse(dark, x + w / 2 - w / 10, y + h / 2, w / 5, h / 4);
                    }
                }
            }
            bitmap.Save(path, ImageFormat.Jpeg);
            return path;
        }

        static async Task<JsonNode> Post(HttpClient client, string path, object body)
        {
            var response = await client.PostAsync(path, new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
            return JsonNode.Parse(text);
        }

        static async Task<JsonArray> Detect(HttpClient client, object enqueueBody)
        {
            var handle = (string)(await Post(client, "/queue_image", enqueueBody))["handle"];
            Assert.False(string.IsNullOrEmpty(handle));
            for (int i = 0; i < 100; i++)
            {
                var status = (await Post(client, "/job_status", new { handles = new[] { handle } }))[0];
                Assert.Equal(handle, (string)status["handle"]);
                if ((string)status["status"] != "pending")
                {
                    Assert.Equal("done", (string)status["status"]);
                    return status["faces"].AsArray();
                }
                await Task.Delay(100);
            }
            throw new TimeoutException("detection job stayed pending");
        }

        [Fact]
        public async Task Detection_finds_the_drawn_faces_from_a_file_url_and_from_base64()
        {
            using var server = StandInServer.Start("FaceSdkServer");
            using var client = new HttpClient { BaseAddress = new Uri(server.Url) };
            var photo = Photo("two.jpg", (100, 100, 160, 200, 0), (450, 150, 200, 250, 1));

            // Local API shape: the path as a file: URL.
            var faces = await Detect(client, new { user = "u1", url = "file:" + photo });
            Assert.Equal(2, faces.Count);
            var boxes = faces.Select(f => f["box"].AsArray().Select(v => (float)v).ToArray()).OrderBy(b => b[0]).ToArray();
            Assert.InRange(boxes[0][0], 175, 185); Assert.InRange(boxes[0][1], 195, 205); Assert.InRange(boxes[0][2], 150, 170); Assert.InRange(boxes[0][3], 190, 210);
            Assert.InRange(boxes[1][0], 545, 555); Assert.InRange(boxes[1][2], 190, 210); Assert.InRange(boxes[1][3], 240, 260);
            Assert.All(faces, f => Assert.True((float)f["quality"] >= 7, "quality " + f["quality"]));

            // Remote shape: the image inline, with rotation 1 (EXIF 8): the 800x600 photo is read as 600x800.
            var rotated = await Detect(client, new { user = "u1", image = Convert.ToBase64String(File.ReadAllBytes(photo)), rotation = 1 });
            var first = rotated.Select(f => f["box"].AsArray().Select(v => (float)v).ToArray()).OrderBy(b => b[1]).Last();
            Assert.InRange(first[0], 195, 205);      // old y
            Assert.InRange(first[1], 800 - 185, 800 - 175); // width minus old x
            Assert.InRange(first[2], 190, 210);      // old height

            var unknown = (await Post(client, "/job_status", new { handles = new[] { "no-such-job" } }))[0];
            Assert.Equal("invalid", (string)unknown["status"]);
        }

        [Fact]
        public async Task Recognition_suggests_the_subject_of_a_matching_face_and_honours_rejection()
        {
            using var server = StandInServer.Start("FaceSdkServer");
            using var client = new HttpClient { BaseAddress = new Uri(server.Url) };
            client.DefaultRequestHeaders.Add("x-fb-dbkey", "key-1");

            var first = await Detect(client, new { user = "u1", url = "file:" + Photo("a.jpg", (100, 100, 160, 200, 0), (450, 150, 200, 250, 1)) });
            var ann = first.OrderBy(f => (float)f["box"][0]).Select(f => (string)f["id"]).ToArray();
            var later = (string)(await Detect(client, new { user = "u1", url = "file:" + Photo("b.jpg", (300, 200, 140, 180, 0)) }))[0]["id"];

            Assert.Equal(System.Net.HttpStatusCode.OK, (await client.PostAsync("/create_user", Json(new { user = "u1" }))).StatusCode);
            Assert.Equal(System.Net.HttpStatusCode.Conflict, (await client.PostAsync("/create_user", Json(new { user = "u1" }))).StatusCode);
            var threshold = await Post(client, "/set_threshold", new { user = "u1", threshold = 3.9f });
            Assert.Equal(3.9f, (float)threshold["threshold"], 3);

            await Post(client, "/add_faces", new { user = "u1", faces = new[] { ann[0] }, subject = "Ann" });
            await Post(client, "/add_faces", new { user = "u1", faces = new[] { ann[1], later } });
            var changes = (await Post(client, "wait_for_changes", new { user = "u1", timeout = 5 })).AsArray();
            var laterChange = changes.Single(c => (string)c["face"] == later);
            Assert.Equal("Ann", (string)laterChange["suspect"]);
            Assert.Null((string)changes.Single(c => (string)c["face"] == ann[1])["suspect"]);

            await Post(client, "/reject_suspect", new { user = "u1", subject = "Ann", faces = new[] { later } });
            var after = (await Post(client, "get_faces", new { user = "u1", faces = new[] { later } }))[0];
            Assert.Null((string)after["suspect"]);

            // An id the server never handed out is 404, which makes the client re-add the faces and retry.
            var missing = await client.PostAsync("/set_subject", Json(new { user = "u1", faces = new[] { "1-00000000-AAAA" }, subject = "Bob" }));
            Assert.Equal(System.Net.HttpStatusCode.NotFound, missing.StatusCode);

            var distribution = await Post(client, "get_template_distribution", new { user = "u1" });
            Assert.Equal(3, (int)distribution["distribution"][0][1]);
        }

        static StringContent Json(object body) => new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
    }
}
