// Test helper: Core's web API clients whose addresses are constants in the code, each subclassed only to swap the
// HttpClient that BaseApi.Init builds for one that sends the same requests to a stand-in (LoopbackRedirectHandler).
using System.Net.Http;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Tests.Core;

static class Redirect
{
    /// <summary>A client like the one Init built (base address, timeout, default headers) whose requests go to the stand-in.</summary>
    public static HttpClient To(string standInUrl, HttpClient built)
    {
        var client = new HttpClient(new LoopbackRedirectHandler(standInUrl)) { BaseAddress = built.BaseAddress, Timeout = built.Timeout };
        foreach (var header in built.DefaultRequestHeaders)
            client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
        return client;
    }
}

class RedirectedUpdateApi(string standInUrl) : UpdateApi
{
    protected override void Init(string apiUrl)
    {
        if (Initialized) return;
        base.Init(apiUrl);
        httpClient = Redirect.To(standInUrl, httpClient);
    }
}

class RedirectedLicenseActivationApi(string standInUrl, ILicenseManagerService licence, IHardwareIdentificationService hardware)
    : LicenseActivationApi(licence, hardware)
{
    protected override void Init(string apiUrl)
    {
        if (Initialized) return;
        base.Init(apiUrl);
        httpClient = Redirect.To(standInUrl, httpClient);
    }
}

class RedirectedOnboardingApi(string standInUrl, IAppExecutionParametersService parameters) : OnboardingApi(parameters)
{
    protected override void Init(string apiUrl)
    {
        if (Initialized) return;
        base.Init(apiUrl);
        httpClient = Redirect.To(standInUrl, httpClient);
    }
}

class RedirectedSupportTicketApi(string standInUrl, ILicenseManagerService licence) : SupportTicketApi(licence)
{
    protected override void Init(string apiUrl)
    {
        if (Initialized) return;
        base.Init(apiUrl);
        httpClient = Redirect.To(standInUrl, httpClient);
    }
}

/// <summary>LocationApi re-runs Init (adding its headers) before every request; the client is swapped on the first.</summary>
class RedirectedLocationApi(string standInUrl) : LocationApi
{
    protected override void Init(string apiUrl)
    {
        bool first = !Initialized;
        base.Init(apiUrl);
        if (first) httpClient = Redirect.To(standInUrl, httpClient);
    }
}
