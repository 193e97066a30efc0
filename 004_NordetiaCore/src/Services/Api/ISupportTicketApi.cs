/*
 * Declares the support-ticket API: creating a ticket, creating and completing attachments on it,
 * uploading a file to a presigned URL, and finalizing the ticket. TusSupportApi holds the base URL
 * and path pieces as constants. An attachment is addressed by ticket id and then by attachment id.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services.Api
{
    public static class TusSupportApi
    {
        /// <summary>
        /// These are const fields, so their values are compiled into consuming assemblies, and
        /// callers must be rebuilt when they change.
        /// </summary>
        public const string BaseUrl = "https://api.example/tus";
        public const string CreateTicketPath = "/support/tickets";
        public const string FinalizePathSuffix = "/finalize";
    }

    public interface ISupportTicketApi
    {
        Task<CreateSupportTicketResponse> CreateTicketAsync(CreateSupportTicketRequest request);

        Task<CreateSupportAttachmentResponse> CreateAttachmentAsync(
            string ticketId,
            CreateSupportAttachmentRequest request);

        Task CompleteAttachmentAsync(
            string ticketId,
            string attachmentId,
            CompleteSupportAttachmentRequest request);

        /// <summary>
        /// progress defaults to null, so callers that need no upload progress reports can omit it.
        /// </summary>
        Task UploadFileToPresignedUrlAsync(
            string url,
            string filePath,
            string contentType,
            IProgress<SupportUploadProgress> progress = null);

        Task UploadSupportAttachmentAsync(
            string ticketId,
            string filePath,
            string diagnosticType,
            string contentType,
            IProgress<SupportUploadProgress> progress = null);

        Task<FinalizeSupportTicketResponse> FinalizeTicketAsync(string ticketId);
    }
}
