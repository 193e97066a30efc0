// Stand-in for the face SDK helper processes: detection (default http://127.0.0.1:8812) and recognition (default http://127.0.0.1:8813).
//
// FaceSdkServer [--role detection|recognition|both] [--urls http://127.0.0.1:PORT[;...]] [--port PORT]
//               [--config FILE] [--detection_parameters_file FILE] [--recognition_directory DIR]
// The role comes from --role, else from the executable's name (FacelocateDetectionService / FacelocateRecognitionService),
// else both: one process serving both APIs on one port (their paths do not overlap). Other arguments the SDK manager
// passes (--log_dir, --ssl_cacert_dir, --s3_cache_path) are accepted and ignored.
using System.Text.Json;
using System.Text.Json.Nodes;
using StandIns;
using StandIns.FaceSdk;

var exeName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
var role = StandInHost.Arg(args, "--role")
    ?? (exeName.Contains("Detection", StringComparison.OrdinalIgnoreCase) ? "detection"
      : exeName.Contains("Recognition", StringComparison.OrdinalIgnoreCase) ? "recognition" : "both");
bool detects = role is "detection" or "both", recognises = role is "recognition" or "both";

// --config: key=value lines ('#' or ';' start a comment), e.g. port, detection_threads.
var config = new Dictionary<string, string>();
var configFile = StandInHost.Arg(args, "--config");
if (configFile != null && File.Exists(configFile))
    foreach (var line in File.ReadAllLines(configFile))
    {
        var text = line.Trim();
        int eq = text.IndexOf('=');
        if (eq > 0 && !text.StartsWith('#') && !text.StartsWith(';')) config[text[..eq].Trim()] = text[(eq + 1)..].Trim();
    }

// low_level_config.json: detection.default_template_version, recognition.subject_cluster_threshold.
var lowLevelFile = StandInHost.Arg(args, "--detection_parameters_file")
    ?? new[] { configFile == null ? null : Path.Combine(Path.GetDirectoryName(configFile) ?? "", "low_level_config.json"),
               Path.Combine(AppContext.BaseDirectory, "low_level_config.json") }.FirstOrDefault(File.Exists);
JsonNode lowLevel = null;
if (lowLevelFile != null && File.Exists(lowLevelFile))
    lowLevel = JsonNode.Parse(File.ReadAllText(lowLevelFile), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
int templateVersion = (int?)lowLevel?["detection"]?["default_template_version"] ?? 1;
float threshold = (float?)lowLevel?["recognition"]?["subject_cluster_threshold"] ?? 4.0f;
int threads = config.TryGetValue("detection_threads", out var t) && int.TryParse(t, out var n) ? n : 2;

var defaults = new List<string>();
if (detects) defaults.Add("http://127.0.0.1:" + (role == "detection" && config.TryGetValue("port", out var dp) ? dp : "8812"));
if (recognises) defaults.Add("http://127.0.0.1:" + (role == "recognition" && config.TryGetValue("port", out var rp) ? rp : "8813"));
var urls = StandInHost.Urls(args, defaults.ToArray());

var directory = StandInHost.Arg(args, "--recognition_directory");
var detection = detects ? new DetectionQueue(threads, templateVersion) : null;
var recognition = recognises
    ? new RecognitionStore(directory != null && Directory.Exists(directory) ? Path.Combine(directory, "face-sdk-stand-in.json") : null, threshold)
    : null;

StandInHost.Run("FaceSdkServer(" + role + ")", urls, async request =>
    detection?.Handle(request) ?? (recognition == null ? null : await recognition.Handle(request)));
