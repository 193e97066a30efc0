/*
 * Json.NET request and response models for the support ticket endpoints, with JsonProperty names
 * fixing the camelCase wire format. They follow SupportTicketApi's call order: create the ticket,
 * create each attachment, complete it, then finalize.
 */
using Newtonsoft.Json;

namespace Nordetia.Core.Services.Api
{
    // POST /tus/support/tickets
    public class CreateSupportTicketRequest
    {
        [JsonProperty("subject")] public string Subject { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("customerEmail")] public string CustomerEmail { get; set; }
        [JsonProperty("applicationVersion")] public string ApplicationVersion { get; set; }
        [JsonProperty("windowsVersion")] public string WindowsVersion { get; set; }
        [JsonProperty("licenseId")] public string LicenseId { get; set; }
        [JsonProperty("subscriptionId")] public string SubscriptionId { get; set; }
        [JsonProperty("activationId")] public string ActivationId { get; set; }
        /// <summary>
        /// Both flags travel with the ticket itself, before any attachment has been created.
        /// </summary>
        [JsonProperty("includeLogs")] public bool IncludeLogs { get; set; }
        [JsonProperty("includeCatalog")] public bool IncludeCatalog { get; set; }
    }

    public class CreateSupportTicketResponse
    {
        [JsonProperty("ticketId")] public string TicketId { get; set; }
    }

    // POST /tus/support/tickets/{ticketId}/attachments
    public class CreateSupportAttachmentRequest
    {
        [JsonProperty("filename")] public string Filename { get; set; }
        [JsonProperty("size")] public long Size { get; set; }
        [JsonProperty("contentType")] public string ContentType { get; set; }
        [JsonProperty("diagnosticType")] public string DiagnosticType { get; set; }
    }

    public class CreateSupportAttachmentResponse
    {
        [JsonProperty("attachmentId")] public string AttachmentId { get; set; }
        /// <summary>
        /// UploadUrl is where UploadSupportAttachmentAsync PUTs the file bytes. S3Key is
        /// deserialized but not read by that method.
        /// </summary>
        [JsonProperty("uploadUrl")] public string UploadUrl { get; set; }
        [JsonProperty("s3Key")] public string S3Key { get; set; }
    }

    // POST /tus/support/tickets/{ticketId}/attachments/{attachmentId}/complete
    public class CompleteSupportAttachmentRequest
    {
        /// <summary>
        /// Lowercase hex digest from SupportTicketApi.ComputeSha256, paired with the size measured
        /// before the upload.
        /// </summary>
        [JsonProperty("sha256")] public string Sha256 { get; set; }
        [JsonProperty("size")] public long Size { get; set; }
    }

    // POST /tus/support/tickets/{ticketId}/finalize
    public class FinalizeSupportTicketResponse
    {
        [JsonProperty("ticketId")] public string TicketId { get; set; }
        [JsonProperty("emailsSent")] public bool EmailsSent { get; set; }
        /// <summary>
        /// FinalizeTicketAsync only logs these two flags and returns them to its caller.
        /// </summary>
        [JsonProperty("alreadyFinalized")] public bool AlreadyFinalized { get; set; }
    }
}
