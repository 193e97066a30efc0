/*
 * Keeps the face SDK's configuration files in the local data folder in step with the copies
 * shipped in the SDK folder. EnsureConfiguration checks each of three files with ShouldReplaceFile
 * and copies the SDK version over the local one when the local one is missing or older. It then
 * patches the detection thread count in the local detection config. The low level config is JSON,
 * mapped by the model classes below and read and written through ReadFile and WriteFile, so the
 * user's default template version can survive a replacement. Within EnsureConfiguration only local
 * copies are written.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services.Sdk
{
  /// <summary>
  /// Typed view of low_level_config.json. Nullable members let a key that is absent from the file
  /// stay null rather than take a default value.
  /// </summary>
  public class LowLevelConfigModel
  {
    [JsonProperty("num_threads")]
    public int? NumThreads { get; set; }
    [JsonProperty("use_simd")]
    public bool? UseSimd { get; set; }
    [JsonProperty("detection")]
    public LowLevelConfigDetectionModel Detection { get; set; }
    [JsonProperty("recognition")]
    public LowLevelConfigRecognitionModel Recognition { get; set; }
  }
  public class LowLevelConfigDetectionModel
  {
    /// <summary>
    /// With Ignore, a null value is left out when serialized instead of being written as null.
    /// </summary>
    [JsonProperty("detector_version", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int? DetectorVersion { get; set; }
    [JsonProperty("size_range", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public float? SizeRange { get; set; }
    [JsonProperty("eye_detection_variant", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int? EyeDetectionVariant { get; set; }
    [JsonProperty("confidence_threshold", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public float? ConfidenceThreshold { get; set; }
    [JsonProperty("quality_threshold", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public float? QualityThreshold { get; set; }
    [JsonProperty("lighting_matrix", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int? LightingMatrix { get; set; }
    [JsonProperty("lighting_compensation", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int? LightingCompensation { get; set; }
    [JsonProperty("pose_compensation", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public int? PoseCompensation { get; set; }
    [JsonProperty("detect_smile")]
    public bool? DetectSmile { get; set; }
    /// <summary>
    /// Not nullable, so a file without this key reads as 0, and the value is always written back,
    /// even when it is 0.
    /// </summary>
    [JsonProperty("default_template_version")]
    public int DefaultTemplateVersion { get; set; }
    [JsonProperty("automatically_extract_templates")]
    public bool? AutomaticallyExtractTemplates { get; set; }
    [JsonProperty("reduce_confidence_calculation")]
    public bool? ReduceConfidenceCalculation { get; set; }
    [JsonProperty("landmark_detection")]
    public string[] LandmarkDetection { get; set; }
  }
  public class LowLevelConfigRecognitionModel
  {
    [JsonProperty("subject_cluster_threshold", DefaultValueHandling = DefaultValueHandling.Ignore)]
    public float? SubjectClusterThreshold { get; set; }
    [JsonProperty("bias_large_subject")]
    public bool? BiasLargeSubject { get; set; }
    [JsonProperty("comparison_variant")]
    public int? ComparisionVariant { get; set; }
  }

  public class SdkConfigHandlerService : ServiceBase, ISdkConfigHandlerService
  {
    private const string LOW_LEVEL_CONFIG_FILE_NAME = "low_level_config.json";
    private const string FB_DETCV_FILE_NAME = "fb-detcv.conf";
    private const string FB_RECPCA_FILE_NAME = "fb-recpca.conf";
    /// <summary>
    /// Key in the detection .conf file that PatchKeyValueIfDifferent sets to
    /// DesiredDetectionThreads.
    /// </summary>
    private const string DETECTION_THREADS_KEY = "detection_threads";

    /// <summary>
    /// Desired value for the SDK's <c>detection_threads</c> setting: half of
    /// <see cref="Environment.ProcessorCount"/>, clamped to <c>[4, 16]</c>.
    /// </summary>
    private static readonly int DesiredDetectionThreads = Math.Min(16, Math.Max(4, Environment.ProcessorCount / 2));

    /// <summary>
    /// Each path is recomputed on every access. User copies live under LocalDataFolder, SDK
    /// originals under SdkFolder.
    /// </summary>
    readonly IPlatformServices platformServices;
    public string PathToUserDetCvConfig { get { return Path.Combine(platformServices.LocalDataFolder, FB_DETCV_FILE_NAME); } }
    public string PathToSdkDetCvConfig { get { return Path.Combine(platformServices.SdkFolder, FB_DETCV_FILE_NAME); } }
    public string PathToUserRecPcaConfig { get { return Path.Combine(platformServices.LocalDataFolder, FB_RECPCA_FILE_NAME); } }
    public string PathToSdkRecPcaConfig { get { return Path.Combine(platformServices.SdkFolder, FB_RECPCA_FILE_NAME); } }
    public string PathToUserLowLevelConfig { get { return Path.Combine(platformServices.LocalDataFolder, LOW_LEVEL_CONFIG_FILE_NAME); } }
    public string PathToSdkLowLevelConfig { get { return Path.Combine(platformServices.SdkFolder, LOW_LEVEL_CONFIG_FILE_NAME); } }


    public SdkConfigHandlerService(IPlatformServices platformServices) : base("SdkConfigHandlerService")
    {
      this.platformServices = platformServices;
    }

    /// <summary>
    /// Copies each SDK configuration file from the SDK directory to the local data directory when
    /// the local copy is missing or older than the SDK file, patches the detection thread count in
    /// the local detection config, and keeps the user's original default template version when the
    /// low level config is replaced.
    /// </summary>
    public void EnsureConfiguration()
    {
      // DetCV Config
      var detCvReplaceRequired = ShouldReplaceFile(PathToUserDetCvConfig, PathToSdkDetCvConfig);
      if (detCvReplaceRequired)
      {
        Logger.Info($"Copying {FB_DETCV_FILE_NAME} to local from '{PathToSdkDetCvConfig}'");
        File.Copy(PathToSdkDetCvConfig, PathToUserDetCvConfig, true);
      }

      // Patch detection_threads in the local copy so the SDK install folder is never written.
      // Failures are only logged so a corrupt or locked file can't stop startup.
      try
      {
        // Runs on every call, whether or not the file was just copied, so a fresh SDK copy also
        // gets the thread count. Rewriting the file moves its write time past the SDK file's, so
        // later ShouldReplaceFile checks keep it until the SDK file itself changes.
        PatchKeyValueIfDifferent(PathToUserDetCvConfig, DETECTION_THREADS_KEY, DesiredDetectionThreads.ToString());
      }
      catch (Exception ex)
      {
        Logger.Warn(ex, "Could not patch {0} in {1}. Service will run with the value already on disk.",
          DETECTION_THREADS_KEY, PathToUserDetCvConfig);
      }

      // RecPCA Config
      var recPcaReplaceRequired = ShouldReplaceFile(PathToUserRecPcaConfig, PathToSdkRecPcaConfig);
      if (recPcaReplaceRequired)
      {
        Logger.Info($"Copying {FB_RECPCA_FILE_NAME} to local from '{PathToSdkRecPcaConfig}'");
        File.Copy(PathToSdkRecPcaConfig, PathToUserRecPcaConfig, true);
      }

      // Low Level Config
      var lowLevelReplaceRequired = ShouldReplaceFile(PathToUserLowLevelConfig, PathToSdkLowLevelConfig);
      if (lowLevelReplaceRequired)
      {
        Logger.Info($"Copying {LOW_LEVEL_CONFIG_FILE_NAME} to local from '{PathToSdkLowLevelConfig}'");
        // With no local copy, the "user" config is read from the SDK file, so both template
        // versions match and no restore follows.
        LowLevelConfigModel userLowLevelConfig = null;
        LowLevelConfigModel sdkLowLevelConfig = ReadFile(PathToSdkLowLevelConfig);
        if (File.Exists(PathToUserLowLevelConfig))
        {
          userLowLevelConfig = ReadFile(PathToUserLowLevelConfig);
        }
        else
        {
          userLowLevelConfig = ReadFile(PathToSdkLowLevelConfig);
        }
        // The SDK file overwrites the local one first; the restore below then edits that fresh
        // copy.
        File.Copy(PathToSdkLowLevelConfig, PathToUserLowLevelConfig, true);
        // Example: local version 2 and SDK version 3. The SDK file is copied in, then rewritten
        // with 2, so only that value differs from the SDK file.
        if (userLowLevelConfig.Detection.DefaultTemplateVersion != sdkLowLevelConfig.Detection.DefaultTemplateVersion)
        {
          Logger.Info($"Found conflict in template versions! Original: {userLowLevelConfig.Detection.DefaultTemplateVersion}; Updated: {sdkLowLevelConfig.Detection.DefaultTemplateVersion}. Restoring to original value.");
          // The rewrite goes through the model, so JSON keys not declared in these classes and
          // null values are dropped from the local file.
          sdkLowLevelConfig = ReadFile(PathToUserLowLevelConfig);
          sdkLowLevelConfig.Detection.DefaultTemplateVersion = userLowLevelConfig.Detection.DefaultTemplateVersion;
          WriteFile(sdkLowLevelConfig, PathToUserLowLevelConfig);
        }
      }
    }

    /// <summary>
    /// Replaces the value of a single <c>key=value</c> entry in a FaceDB SDK
    /// <c>.conf</c> file, preserving every other line. No-op when the file already has
    /// the desired value, when the file does not exist, or when the key cannot be found —
    /// only logs in those cases.
    /// </summary>
    private void PatchKeyValueIfDifferent(string filePath, string key, string desiredValue)
    {
      if (!File.Exists(filePath))
      {
        Logger.Debug("PatchKeyValueIfDifferent: {0} does not exist; skipping.", filePath);
        return;
      }

      // Lines are kept as an array so every line but the matched one is written back unchanged.
      string[] lines = File.ReadAllLines(filePath);
      int foundIndex = -1;
      string currentValue = null;
      for (int i = 0; i < lines.Length; i++)
      {
        string raw = lines[i];
        // Skip comment lines.
        string trimmedLeading = raw.TrimStart();
        // Lines starting with '#' or ';' after leading whitespace are treated as comments and
        // never matched.
        if (trimmedLeading.StartsWith("#") || trimmedLeading.StartsWith(";")) continue;

        int eq = raw.IndexOf('=');
        // A line without '=' (-1) or with '=' as its first character (0) has no key and is
        // skipped.
        if (eq <= 0) continue;
        // Keys are compared after trimming, ordinally and case-sensitively. The loop stops at the
        // first match, so a later duplicate key is left as it is.
        string candidateKey = raw.Substring(0, eq).Trim();
        if (string.Equals(candidateKey, key, System.StringComparison.Ordinal))
        {
          foundIndex = i;
          // Trimming makes "detection_threads = 8 " compare equal to a desired value of "8", so a
          // spacing difference alone causes no rewrite.
          currentValue = raw.Substring(eq + 1).Trim();
          break;
        }
      }

      if (foundIndex < 0)
      {
        Logger.Debug("PatchKeyValueIfDifferent: key '{0}' not found in {1}; skipping.", key, filePath);
        return;
      }

      if (string.Equals(currentValue, desiredValue, System.StringComparison.Ordinal))
      {
        Logger.Debug("PatchKeyValueIfDifferent: {0}={1} already correct in {2}; no rewrite.", key, desiredValue, filePath);
        return;
      }

      Logger.Info("Updating {0} from {1} to {2} in {3} (CPU cores={4})",
        key, currentValue, desiredValue, filePath, Environment.ProcessorCount);
      // The matched line is rebuilt as bare key=value, losing its original spacing. Example:
      // "detection_threads = 2" on a 12-core machine becomes "detection_threads=6".
      lines[foundIndex] = key + "=" + desiredValue;
      File.WriteAllLines(filePath, lines);
    }

    /// <summary>
    /// Uses only the last-write times: the SDK file wins when the local copy is missing or strictly
    /// older. An equal or newer local copy is kept, so local edits survive until the SDK file
    /// changes.
    /// </summary>
    private bool ShouldReplaceFile(string userFilePath, string sdkFilePath)
    {
      var fileName = Path.GetFileName(sdkFilePath);
      Logger.Debug("ShouldReplaceFile( " + fileName + " )");

      // User file does not exist
      if (!File.Exists(userFilePath))
      {
        Logger.Info("ShouldReplaceFile: " + fileName + " as it did not exist in user space");
        return true;
      }
      var userFileInfo = new FileInfo(userFilePath);
      var sdkFileInfo = new FileInfo(sdkFilePath);

      // Sdk file was last written more recently than the user file
      if (userFileInfo.LastWriteTimeUtc < sdkFileInfo.LastWriteTimeUtc)
      {
        Logger.Info("ShouldReplaceFile: " + fileName + " as the latest sdk version has a more recent lastWrite time");
        return true;
      }

      // User file is the same or more recent than sdk file
      Logger.Info("ShouldReplaceFile: " + fileName + " does not need to be replaced.");
      return false;
    }

    /// <summary>
    /// Reads the local copy, the one EnsureConfiguration maintains.
    /// </summary>
    public LowLevelConfigModel ReadFile()
    {
      return ReadFile(PathToUserLowLevelConfig);
    }
    public LowLevelConfigModel ReadFile(string filePath)
    {
      if (string.IsNullOrWhiteSpace(filePath))
      {
        throw new ArgumentNullException(nameof(filePath));
      }

      // A missing file throws rather than returning null, so callers must ensure the file exists
      // first.
      if (!File.Exists(filePath))
      {
        throw new InvalidOperationException("The file '" + filePath + "' could not be found.");
      }

      string json = File.ReadAllText(filePath);

      // Keys in the file that the model does not declare are not kept in the result.
      return JsonConvert.DeserializeObject<LowLevelConfigModel>(json);

    }

    public void WriteFile(LowLevelConfigModel lowLevelConfigModel, string filePath)
    {
      if (lowLevelConfigModel == null)
      {
        throw new ArgumentNullException(nameof(lowLevelConfigModel));
      }
      if (string.IsNullOrWhiteSpace(filePath))
      {
        throw new ArgumentNullException(nameof(filePath));
      }

      // Indented output, with null members left out entirely rather than written as null.
      string json = JsonConvert.SerializeObject(lowLevelConfigModel, Formatting.Indented, new JsonSerializerSettings
      {
        NullValueHandling = NullValueHandling.Ignore
      });

      // Replaces the whole file with the serialized model.
      File.WriteAllText(filePath, json);

    }

  }
}
