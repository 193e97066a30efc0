// Job 14: support. The packages ReportAProblemViewModel uploads (IDiagnosticPackageService, ISupportRequestService's
// logs archive), the ticket it sends through ISupportTicketApi to the support server stand-in, and the e-mail
// fallback ISupportRequestService writes.
using System.IO.Compression;
using System.Text.Json.Nodes;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Xunit;

namespace Nordetia.Tests.Core;

[Collection(CoreContainer.Collection)]
public class SupportJobTests
{
    static string[] Entries(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        return archive.Entries.Select(e => e.Name).OrderBy(n => n).ToArray();
    }

    [Fact]
    public async Task Diagnostic_packages_are_built_and_sent_with_a_ticket_to_the_support_server()
    {
        using var server = StandInServer.Start("VendorApiServer");
        using var c = new CoreContainer();
        File.WriteAllText(Path.Combine(c.DataFolder, "ttplog.2024-01-02.txt"), "log line\n");
        File.WriteAllText(Path.Combine(c.DataFolder, "fb-detcv-0001.log"), "sdk line\n");
        File.WriteAllText(Path.Combine(c.DataFolder, "other.log"), "not a log the package takes\n");
        var diagnostics = c.Resolve<IDiagnosticPackageService>();
        Assert.Equal(9 + 9, diagnostics.EstimateLogsSizeBytes());

        var logs = Path.Combine(c.Root, "support", "nordetia-logs.zip");
        Assert.True(c.Resolve<ISupportRequestService>().CreateSupportAttachmentArchive(logs));
        Assert.Equal(new[] { "fb-detcv-0001.log", "manifest.json", "ttplog.2024-01-02.txt" }, Entries(logs));
        using (var archive = ZipFile.OpenRead(logs))
        using (var manifest = new StreamReader(archive.GetEntry("manifest.json").Open()))
            Assert.Equal("LOGS", (string)JsonNode.Parse(manifest.ReadToEnd())["PackageType"]);

        var catalogue = Path.Combine(c.Root, "support", "nordetia-catalog.zip");
        Assert.True(await diagnostics.CreateCatalogSnapshotArchive(catalogue));
        Assert.Contains("nordetia.db", Entries(catalogue));

        // The ticket flow of ReportAProblemViewModel.SubmitAsync: create, upload each package (completed with its SHA-256
        // and size, which the server checks against what arrived), finalize.
        var api = new RedirectedSupportTicketApi(server.Url, c.Resolve<ILicenseManagerService>());
        var ticket = await api.CreateTicketAsync(new CreateSupportTicketRequest
        {
            Subject = "Report a problem", Description = "It stopped", CustomerEmail = "someone@mail.example",
            ApplicationVersion = c.Resolve<IPlatformServices>().GetApplicationVersion().ToString(), IncludeLogs = true, IncludeCatalog = true
        });
        Assert.False(string.IsNullOrEmpty(ticket.TicketId));
        await api.UploadSupportAttachmentAsync(ticket.TicketId, logs, SupportUserAttachment.DiagnosticTypeZip, "application/zip");
        await api.UploadSupportAttachmentAsync(ticket.TicketId, catalogue, SupportUserAttachment.DiagnosticTypeZip, "application/zip");
        var finalized = await api.FinalizeTicketAsync(ticket.TicketId);
        Assert.Equal(ticket.TicketId, finalized.TicketId);
        Assert.False(finalized.AlreadyFinalized);
    }

    [Fact]
    public async Task The_support_email_is_saved_with_its_attachment_and_opened()
    {
        using var c = new CoreContainer();
        var attachment = Path.Combine(c.Root, "nordetiaLogs.zip");
        File.WriteAllText(attachment, "zip");
        var support = c.Resolve<ISupportRequestService>();

        Assert.True(support.InitiateSupportEmailRequest(attachment));
        var message = Path.Combine(c.DataFolder, "support_msg.eml");
        var text = File.ReadAllText(message);
        Assert.Contains("support@snapmark.example", text);
        Assert.Contains("nordetiaLogs.zip", text);
        Assert.True(await CoreContainer.WaitUntil(() => c.Opened.Length > 0));
        Assert.Equal(message, Assert.Single(c.Opened));

        // An attachment that is not there: no message, false.
        Assert.False(support.InitiateSupportEmailRequest(Path.Combine(c.Root, "missing.zip")));
        Assert.Single(c.Opened);
    }
}
