/*
 * Defines the JSON bodies for face tagging, face removal, recognition threshold, action timeout
 * and template upgrade; each one carries a user key plus optional fields that are dropped from the
 * JSON when null.
 */
using Newtonsoft.Json;

internal class TagFacesRequest
{
    /// <summary>
    /// User has no null handling, so under default settings a null user is still sent as null,
    /// unlike the optional fields.
    /// </summary>
    [JsonProperty("user")]
    public string User { get; set; }

    [JsonProperty("subject", NullValueHandling = NullValueHandling.Ignore)]
    public string Subject { get; set; }

    [JsonProperty("faces", NullValueHandling = NullValueHandling.Ignore)]
    public string[] Faces { get; set; }
}

internal class FaceRemovalRequest
{
    [JsonProperty("user")]
    public string User { get; set; }

    [JsonProperty("faces", NullValueHandling = NullValueHandling.Ignore)]
    public string[] Faces { get; set; }

    [JsonProperty("subjects", NullValueHandling = NullValueHandling.Ignore)]
    public string[] Subjects { get; set; }

    /// <summary>
    /// Nullable so an explicit false is still written; only null leaves delete_empty out of the
    /// body.
    /// </summary>
    [JsonProperty("delete_empty", NullValueHandling = NullValueHandling.Ignore)]
    public bool? DeleteEmpty { get; set; }

    [JsonProperty("subject", NullValueHandling = NullValueHandling.Ignore)]
    public string Subject { get; set; }
}

internal class RecognitionThresholdRequest
{
    [JsonProperty("user")]
    public string User { get; set; }

    /// <summary>
    /// A threshold of 0 is still written as 0; only null omits the key.
    /// </summary>
    [JsonProperty("threshold", NullValueHandling = NullValueHandling.Ignore)]
    public float? Threshold { get; set; }
}

internal class ActionTimeoutRequest
{
    [JsonProperty("user")]
    public string User { get; set; }

    [JsonProperty("timeout", NullValueHandling = NullValueHandling.Ignore)]
    public int? Timeout { get; set; }
}

internal class TemplateUpgradeRequest
{
    [JsonProperty("user")]
    public string User { get; set; }

    [JsonProperty("target_version", NullValueHandling = NullValueHandling.Ignore)]
    public int? TargetVersion { get; set; }
}
