/*
 * Creates support tickets and uploads file attachments to them. A caller creates the ticket first,
 * then runs UploadSupportAttachmentAsync once per file. That method registers the attachment to
 * get an id and upload URL, PUTs the bytes there with progress reporting and one retry, and
 * confirms the upload with the file's SHA-256 and size. FinalizeTicketAsync is meant to run once
 * after every attachment is done. Endpoint calls share BaseApi's httpClient with an HMAC header
 * built from the key plus the current subscription id, and hand failures to RaiseApiException. The
 * file PUT instead uses its own short-lived HttpClient.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using Nordetia.NorriNex.Services;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Utility;

namespace Nordetia.Core.Services.Api
{
    public class SupportTicketApi : BaseApi, ISupportTicketApi
    {
        /// <summary>
        /// Two minutes per endpoint call through BaseApi. The file PUT in PutFileAsync has its own
        /// 15-minute timeout instead.
        /// </summary>
        protected override TimeSpan RequestTimeout => TimeSpan.FromMinutes(2);

        // 50 MB logs cap.
        public const long MaxLogsBytes = 52428800L;

        // 500 MB catalog cap.
        public const long MaxCatalogBytes = 524288000L;

        /// <summary>
        /// Supplies the subscription id that InitWithAuth folds into the signed key on every
        /// endpoint call.
        /// </summary>
        private readonly ILicenseManagerService licenseManagerService;
        private readonly ILogger logger = LogManager.GetCurrentClassLogger();

        public SupportTicketApi(ILicenseManagerService licenseManagerService)
        {
            this.licenseManagerService = licenseManagerService;
        }

        /// <summary>
        /// POSTs the ticket fields as JSON. The returned TicketId is what every later attachment
        /// and finalize URL is built from.
        /// </summary>
        public async Task<CreateSupportTicketResponse> CreateTicketAsync(CreateSupportTicketRequest request)
        {
            string url = "https://tus-api.vendor.example/tus/support/tickets";

            InitWithAuth(url);
            var response = await SendRequestAndParseResponse<CreateSupportTicketResponse>(
                HttpMethod.Post,
                url,
                JsonConvert.SerializeObject(request),
                "application/json");

            // Unlike OnboardingApi, an unsuccessful response goes to RaiseApiException instead of
            // being returned to the caller.
            if (!response.Success) RaiseApiException(response);

            return response.Body;
        }

        public async Task<CreateSupportAttachmentResponse> CreateAttachmentAsync(string ticketId, CreateSupportAttachmentRequest request)
        {
            // Uri.EscapeDataString keeps the id inside one path segment, so 'a/b' becomes 'a%2Fb'
            // rather than adding a segment.
            string url = "https://tus-api.vendor.example/tus/support/tickets/" + Uri.EscapeDataString(ticketId) + "/attachments";

            InitWithAuth(url);
            var response = await SendRequestAndParseResponse<CreateSupportAttachmentResponse>(
                HttpMethod.Post,
                url,
                JsonConvert.SerializeObject(request),
                "application/json");

            if (!response.Success) RaiseApiException(response);

            return response.Body;
        }

        public async Task CompleteAttachmentAsync(string ticketId, string attachmentId, CompleteSupportAttachmentRequest request)
        {
            string url = $"https://tus-api.vendor.example/tus/support/tickets/{Uri.EscapeDataString(ticketId)}/attachments/{Uri.EscapeDataString(attachmentId)}/complete";

            InitWithAuth(url);
            // Typed as object because only Success is checked; nothing from the body is returned.
            var response = await SendRequestAndParseResponse<object>(
                HttpMethod.Post,
                url,
                JsonConvert.SerializeObject(request),
                "application/json");

            if (!response.Success) RaiseApiException(response);
        }

        /// <summary>
        /// Finalize the ticket. Call once after all attachments have been uploaded and completed.
        /// </summary>
        public async Task<FinalizeSupportTicketResponse> FinalizeTicketAsync(string ticketId)
        {
            string url = "https://tus-api.vendor.example/tus/support/tickets/" + Uri.EscapeDataString(ticketId) + "/finalize";

            InitWithAuth(url);
            // The ticket id travels in the URL, so an empty JSON object is sent as the body.
            var response = await SendRequestAndParseResponse<FinalizeSupportTicketResponse>(
                HttpMethod.Post,
                url,
                "{}",
                "application/json");

            if (!response.Success) RaiseApiException(response);

            // The ?. keeps this log call from throwing when the parsed body is null; that body is
            // then returned unchanged.
            logger.Info("Support ticket finalize ticket={0} emailsSent={1} alreadyFinalized={2}",
                ticketId, response.Body?.EmailsSent, response.Body?.AlreadyFinalized);
            return response.Body;
        }

        /// <summary>
        /// Convenience: upload a single local file as an attachment.
        /// Always creates a new attachment. File is hashed for sha256.
        /// </summary>
        public async Task UploadSupportAttachmentAsync(string ticketId, string filePath, string diagnosticType,
            string contentType, IProgress<SupportUploadProgress> progress = null)
        {
            // Size is measured once and used for both the create and complete requests. The
            // SHA-256 is computed later from the file as it is at that point.
            var fileInfo = new FileInfo(filePath);
            long size = fileInfo.Length;
            string filename = Path.GetFileName(filePath);

            logger.Info("Support attachment create ticket={0} type={1} size={2} name={3}",
                ticketId, diagnosticType, size, filename);

            // Registers a new attachment on every call, so rerunning this method creates another
            // attachment instead of reusing the first one.
            var attachmentInit = await CreateAttachmentAsync(ticketId, new CreateSupportAttachmentRequest
            {
                Filename = filename,
                Size = size,
                ContentType = contentType,
                DiagnosticType = diagnosticType
            });

            logger.Info("Support attachment id={0} ticket={1} type={2} size={3}",
                attachmentInit.AttachmentId, ticketId, diagnosticType, size);

            // The bytes go to the upload URL returned by the create call, not to the API
            // endpoints.
            await UploadFileToPresignedUrlAsync(attachmentInit.UploadUrl, filePath, contentType, progress);

            // Reached only when the PUT finished without an exception. Hashing here reads the
            // whole file a second time.
            await CompleteAttachmentAsync(ticketId, attachmentInit.AttachmentId, new CompleteSupportAttachmentRequest
            {
                Sha256 = ComputeSha256(filePath),
                Size = size
            });
        }

        /// <summary>
        /// Binary PUT of the local file to the presigned upload URL. Reports bytes sent via IProgress
        /// and retries once unless the server answered with a 4xx (fresh HttpClient each attempt).
        /// </summary>
        public async Task UploadFileToPresignedUrlAsync(string url, string filePath, string contentType,
            IProgress<SupportUploadProgress> progress = null)
        {
            Exception lastError = null;
            // At most two attempts. A timeout on attempt 0 leads to a retry. A 'S3 upload failed
            // (403)' on attempt 0, or any failure on attempt 1, rethrows the original exception
            // through throw;.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    // PutFileAsync reopens the file and builds a new client and content each time.
                    // A retry therefore restarts the upload from byte zero, and reported progress
                    // starts again at 0.
                    await PutFileAsync(url, filePath, contentType, progress);
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    if (attempt == 0 && IsTransientUploadFailure(ex))
                    {
                        logger.Warn(ex, "Support attachment PUT failed; retrying once");
                        continue;
                    }
                    throw;
                }
            }
            throw lastError;
        }

        /// <summary>
        /// BitConverter yields 'AB-01-…'; removing dashes and lowercasing gives 'ab01…', 64
        /// characters for the 32-byte hash.
        /// </summary>
        public static string ComputeSha256(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Called before each endpoint request, because it both initializes the client for the URL
        /// and replaces the Authorization header.
        /// </summary>
        private void InitWithAuth(string url)
        {
            Init(url);

            // A null subscription id becomes empty, so the signed value and header fall back to
            // API_KEY alone.
            string subscriptionId = licenseManagerService.GetSubscriptionId() ?? "";
            string authHeaderValue = Cryptography.GenerateHMACAuthHeaderValue(API_SECRET,
                API_KEY + subscriptionId);

            // The header parameter is the key and subscription joined with no separator, then ':'
            // and the HMAC. For example, key K and subscription 42 give 'K42:<hmac>', and the HMAC
            // is computed over that same 'K42' prefix.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "amx", $"{API_KEY}{subscriptionId}:{authHeaderValue}");
        }

        /// <summary>
        /// Static and independent of BaseApi, so the shared client's Authorization header is not
        /// attached to this request.
        /// </summary>
        private static async Task PutFileAsync(string url, string filePath, string contentType, IProgress<SupportUploadProgress> progress)
        {
            long totalBytes = new FileInfo(filePath).Length;

            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
            using (var stream = File.OpenRead(filePath))
            using (var content = new ProgressStreamContent(stream, totalBytes, progress))
            {
                // Falls back to application/zip when no content type is given.
                content.Headers.ContentType = new MediaTypeHeaderValue(contentType ?? "application/zip");

                var response = await client.PutAsync(url, content);
                if (!response.IsSuccessStatusCode)
                {
                    string body = await response.Content.ReadAsStringAsync();
                    // IsTransientUploadFailure matches on this exact message format, so changing
                    // the text changes retry behavior.
                    throw new HttpRequestException($"S3 upload failed ({(int)response.StatusCode}): {body}");
                }
            }
        }

        /// <summary>
        /// Classifies by message text. An HttpRequestException containing 'S3 upload failed (4'
        /// means a 4xx status and is final; every other exception, 5xx included, counts as
        /// retryable.
        /// </summary>
        private static bool IsTransientUploadFailure(Exception ex)
        {
            var httpEx = ex as HttpRequestException;
            if (httpEx != null && httpEx.Message != null)
            {
                // S3 returned 4xx — not transient.
                if (httpEx.Message.Contains("S3 upload failed (4")) return false;
            }
            // Network-level failures (TimeoutException, generic HttpRequestException) are retryable.
            return true;
        }

        /// <summary>
        /// Copies the file to the request in 81920-byte chunks and reports bytes sent to the
        /// optional progress callback, throttled to at most one report per 100 ms.
        /// </summary>
        private sealed class ProgressStreamContent : HttpContent
        {
            private readonly Stream stream;
            private readonly long totalBytes;
            private readonly IProgress<SupportUploadProgress> progress;
            private long bytesSent;
            /// <summary>
            /// Starts at construction, so time spent before the first write counts toward the first
            /// 100 ms interval.
            /// </summary>
            private readonly System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            private const long ReportIntervalMs = 100;
            private const int BufferSize = 81920;

            public ProgressStreamContent(Stream stream, long totalBytes, IProgress<SupportUploadProgress> progress)
            {
                this.stream = stream;
                this.totalBytes = totalBytes;
                this.progress = progress;
            }

            /// <summary>
            /// Returning the length measured up front lets HttpClient send a Content-Length header
            /// instead of chunked encoding.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                length = totalBytes;
                return true;
            }

            protected override async Task SerializeToStreamAsync(Stream target, System.Net.TransportContext context)
            {
                var buffer = new byte[BufferSize];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await target.WriteAsync(buffer, 0, read);
                    bytesSent += read;

                    // On a fast link many chunks can pass between reports. The Report after the
                    // loop always delivers the final count.
                    if (stopwatch.ElapsedMilliseconds >= ReportIntervalMs)
                    {
                        stopwatch.Restart();
                        Report();
                    }
                }
                Report();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) stream.Dispose();
                base.Dispose(disposing);
            }

            private void Report()
            {
                if (progress == null) return;
                // Math.Min caps BytesSent at totalBytes in case more bytes were read than the
                // earlier length measurement.
                progress.Report(new SupportUploadProgress(Math.Min(bytesSent, totalBytes), totalBytes));
            }
        }
    }

    /// <summary>
    /// Immutable snapshot handed to IProgress; Report creates a new instance each time.
    /// </summary>
    public sealed class SupportUploadProgress
    {
        public SupportUploadProgress(long bytesSent, long totalBytes)
        {
            BytesSent = bytesSent;
            TotalBytes = totalBytes;
        }

        public long BytesSent { get; }
        public long TotalBytes { get; }
    }
}
