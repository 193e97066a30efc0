// Stand-in for the vendor web APIs under /tus/: licence, activation, onboarding and installation record (always refused), update check, support tickets.
//
// VendorApiServer [--urls http://127.0.0.1:PORT] [--port PORT] [--latest VERSION]
// --latest is the client version this server publishes (e.g. 3.1.1450; the last number is the build id the app
// compares); without it the server publishes the version the request's User-Agent carries, so no update is offered.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using StandIns;

var latest = StandInHost.Arg(args, "--latest");
var tickets = new ConcurrentDictionary<string, Ticket>();

StandInHost.Run("VendorApiServer", StandInHost.Urls(args, "http://127.0.0.1:8820"), request => Task.FromResult(Route(request)));

Response Route(Request request)
{
    var path = request.Path.TrimEnd('/');
    var name = path.Substring(path.LastIndexOf('/') + 1).ToLowerInvariant();

    // Licence, onboarding, activation and installation record: every one is refused.
    if (request.Method == "PUT")
    {
        var refusal = "refused: this is the stand-in licence server, it issues, activates and records nothing";
        switch (name)
        {
            case "getevallicense":
            case "getfreelicense":
                // response-code 0 is none of the success/known codes (100-104), so the app shows its generic failure text.
                return Response.Json(new Dictionary<string, object>
                {
                    ["found-user"] = false, ["request-is-valid"] = false, ["response-code"] = 0, ["message"] = refusal,
                    ["subscription-id"] = StandInHost.String(request.Json?["subscription-id"]),
                });
            case "getlicensefile":
            case "getupdatedlicensefile":
                return Response.Json(new Dictionary<string, object>
                {
                    ["found-user"] = false, ["request-is-valid"] = false, ["code-is-valid"] = false, ["active-license"] = false,
                    ["found-subscription"] = false, ["message"] = refusal,
                });
            case "sendregistrationcode":
                return Response.Json(new Dictionary<string, object> { ["message"] = refusal, ["request-is-valid"] = false, ["duplicate-email"] = false });
            default:
                // licenseActivation, recordInstallation, and any other PUT (a path the app hides): 403 with no activation id.
                if (path.StartsWith("/uploads/", StringComparison.Ordinal)) return Upload(request, path);
                return Response.Json(new Dictionary<string, object> { ["message"] = refusal }, 403);
        }
    }

    if (request.Method == "GET" && name == "latestclientversion") return LatestVersion(request);

    var support = Regex.Match(path, "^/tus/support/tickets(?:/([^/]+)(?:/(attachments)(?:/([^/]+)/complete)?|/(finalize))?)?$");
    if (support.Success)
    {
        if (request.Method != "POST") return Response.Error(405, "POST expected");
        if (!request.Headers.AllKeys.Contains("Authorization")) return Response.Error(401, "Authorization header required");
        if (!support.Groups[1].Success) return CreateTicket(request);
        if (!tickets.TryGetValue(support.Groups[1].Value, out var ticket)) return Response.Error(404, "unknown ticket");
        if (support.Groups[4].Success) return ticket.Finalize();
        if (support.Groups[3].Success) return ticket.Complete(support.Groups[3].Value, request);
        return ticket.AddAttachment(request);
    }
    return null;
}

Response LatestVersion(Request request)
{
    if (string.IsNullOrEmpty(request.Headers["Authorization"])) return Response.Error(401, "Authorization header required");
    // The version the client carries: User-Agent product/VERSION.
    var carried = Regex.Match(request.Headers["User-Agent"] ?? "", @"/(\d+(?:\.\d+)*)").Groups[1].Value;
    var published = latest ?? (string.IsNullOrEmpty(carried) ? "1.0" : carried);
    int.TryParse(published.Split('.').Last(), out var build);
    return Response.Json(new Dictionary<string, object>
    {
        ["latestVersion"] = published,
        ["latestVersionId"] = build,
        ["url"] = $"{request.BaseUrl}/downloads/setup-{published}.exe",
    });
}

Response CreateTicket(Request request)
{
    var json = request.Json;
    if (json == null) return Response.Error(400, "body must be JSON");
    if (string.IsNullOrWhiteSpace(StandInHost.String(json["subject"])) && string.IsNullOrWhiteSpace(StandInHost.String(json["description"])))
        return Response.Error(400, "subject or description required");
    // The ticket id is made from the ticket: the start of its SHA-256; a second identical ticket gets a numbered id.
    var id = "T" + Ticket.Hash(request.Body).Substring(0, 16);
    var unique = id;
    for (int n = 2; !tickets.TryAdd(unique, new Ticket(unique)); n++) unique = id + "-" + n;
    return Response.Json(new { ticketId = unique });
}

Response Upload(Request request, string path)
{
    var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length != 3 || !tickets.TryGetValue(parts[1], out var ticket)) return Response.Error(404, "unknown upload");
    return ticket.Upload(parts[2], request.Body);
}

sealed class Ticket
{
    sealed class Attachment
    {
        public string Sha256;
        public long Size;
        public byte[] Data;
    }

    readonly string id;
    readonly ConcurrentDictionary<string, Attachment> attachments = new();
    bool finalized;

    public Ticket(string id) { this.id = id; }

    public static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public Response AddAttachment(Request request)
    {
        var json = request.Json;
        var filename = StandInHost.String(json?["filename"]);
        if (string.IsNullOrEmpty(filename)) return Response.Error(400, "filename required");
        if (finalized) return Response.Error(409, "ticket already finalized");
        // Attachment id made from the ticket and the attachment's description.
        var attachmentId = "A" + Hash(Encoding.UTF8.GetBytes(id + "\n" + request.BodyText)).Substring(0, 16) + "-" + (attachments.Count + 1);
        attachments[attachmentId] = new Attachment { Size = (long?)json["size"] ?? -1 };
        return Response.Json(new
        {
            attachmentId,
            uploadUrl = $"{request.BaseUrl}/uploads/{id}/{attachmentId}",
            s3Key = $"support/{id}/{attachmentId}/{filename}",
        });
    }

    public Response Upload(string attachmentId, byte[] data)
    {
        if (!attachments.TryGetValue(attachmentId, out var a)) return Response.Error(404, "unknown attachment");
        if (a.Size >= 0 && data.Length != a.Size) return Response.Error(400, $"size {data.Length} differs from the {a.Size} announced");
        a.Data = data;
        a.Sha256 = Hash(data);
        return Response.Json(new { etag = a.Sha256 });
    }

    public Response Complete(string attachmentId, Request request)
    {
        if (!attachments.TryGetValue(attachmentId, out var a)) return Response.Error(404, "unknown attachment");
        if (a.Data == null) return Response.Error(409, "nothing uploaded yet");
        var sha = StandInHost.String(request.Json?["sha256"]);
        if (!string.Equals(sha, a.Sha256, StringComparison.OrdinalIgnoreCase) || ((long?)request.Json?["size"] ?? -1) != a.Data.Length)
            return Response.Error(400, "sha256/size do not match the uploaded file");
        return Response.Json(new { attachmentId, sha256 = a.Sha256 });
    }

    public Response Finalize()
    {
        bool already = finalized;
        finalized = true;
        // This stand-in sends no mail.
        return Response.Json(new { ticketId = id, emailsSent = false, alreadyFinalized = already });
    }
}
