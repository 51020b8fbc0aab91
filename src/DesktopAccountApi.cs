/*
 * Client for an account service that links this computer to an account and checks its wireless
 * allowance. Start posts the machine name and gets back a user code and device secret,
 * BrowserSignInUrl turns the code into a page for the user, and GetStatus and Unlink then send the
 * secret. Linking calls go through Post, which turns failures into exceptions, while Allowance
 * reads error statuses itself. Every request goes through Send, which resolves a relative path
 * against one base endpoint.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Bellalia;

internal sealed class DesktopAccountApi
{
    /// <summary>
    /// One client serves every instance. Redirects and cookies are off, so a 3xx reply reaches Post
    /// as a failure and no cookie carries state between requests.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(20) };
    private readonly Uri endpoint;
    private readonly HttpClient client;
    public string EnvironmentName { get; }
    public static bool SandboxConfigured => false;

    internal DesktopAccountApi(bool sandbox, Uri? endpoint = null)
    {
        EnvironmentName = sandbox ? "Sandbox" : "Production";
        // The trailing slash matters: relative paths resolve inside this folder, so "start"
        // becomes .../device/start and "../allowance/status" becomes
        // .../bellalia/allowance/status.
        this.endpoint = endpoint ?? new("https://accounts.example/api/bellalia/device/");
        client = SharedClient;
    }

    public async Task<Link> Start(CancellationToken cancellation)
    {
        var body = new { name = ComputerName, platform = "windows" };
        using var response = await Post("start", body, cancellation);
        var link = await response.Content.ReadFromJsonAsync<Link>(cancellation);
        // A null body gives a null UserCode, which fails the first test; the short-circuit keeps
        // later link accesses from running. The expiry must lie in the future and within the
        // DateTimeOffset range.
        if (string.IsNullOrWhiteSpace(link?.UserCode)
            || link.UserCode.Length > 32
            || string.IsNullOrEmpty(link.DeviceSecret)
            || link.DeviceSecret.Length > 512
            || link.ExpiresAtMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            || link.ExpiresAtMs > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
        {
            throw new JsonException("Invalid device link response.");
        }

        return link;
    }

    private static string ComputerName
    {
        get
        {
            // Control characters are dropped and the name is cut to 64 characters before trimming.
            // A name that ends up empty falls back to a fixed label.
            var characters = Environment.MachineName
                .Where(character => !char.IsControl(character))
                .Take(64)
                .ToArray();
            var name = new string(characters).Trim();
            return name.Length == 0 ? "Windows PC" : name;
        }
    }

    public Uri? BrowserSignInUrl(Link link)
    {
        // An expired link yields null rather than a page for a code that can no longer be used.
        if (link.ExpiresAtMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            return null;
        var path = EnvironmentName == "Sandbox" ? "sandbox-sign-in" : "sign-in";
        // Both values are escaped, and they travel in the fragment, which browsers do not send to
        // the server.
        var fragment = "platform=windows&code=" + Uri.EscapeDataString(link.UserCode) + "&name=" + Uri.EscapeDataString(ComputerName);
        return new UriBuilder("https://accounts.example/bellalia/" + path + "/") { Fragment = fragment }.Uri;
    }

    public async Task<Status> GetStatus(string secret, CancellationToken cancellation)
    {
        var body = new { deviceSecret = secret };
        using var response = await Post("status", body, cancellation);
        var status = await response.Content.ReadFromJsonAsync<Status>(cancellation);
        // The reply must name this instance's environment, so a production reply is rejected while
        // sandbox is selected. Only the two known states pass.
        if (status is null
            || status.Environment != EnvironmentName
            || status.State is not ("pending" or "linked"))
        {
            throw new JsonException("Invalid device status response.");
        }

        return status;
    }

    public async Task Unlink(string secret, CancellationToken cancellation)
    {
        var body = new { deviceSecret = secret };
        // The body is ignored; any failure surfaces as an exception from Post.
        using var response = await Post("unlink", body, cancellation);
    }

    private async Task<HttpResponseMessage> Post(string path, object payload, CancellationToken cancellation)
    {
        var response = await Send(path, payload, cancellation);
        // A successful response is returned unread, and the caller's using disposes it.
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            // A 404 from start never maps to InvalidLinkException. A body that fails to parse is
            // swallowed and falls through to the generic HttpRequestException.
            if (path != "start" && response.StatusCode == HttpStatusCode.NotFound)
            {
                ErrorBody? error = null;
                try { error = await response.Content.ReadFromJsonAsync<ErrorBody>(cancellation); }
                catch (JsonException) { }
                if (error?.Error == "device_link_unavailable") throw new InvalidLinkException();
            }
        }

        throw new HttpRequestException("The device linking request could not be completed.");
    }

    public async Task<WirelessAllowance?> Allowance(string action, object payload, CancellationToken cancellation)
    {
        // Calls Send directly, not Post, so each failure status can be mapped to its own
        // AllowanceError.
        using var response = await Send("../allowance/" + action, payload, cancellation);
        if (response.IsSuccessStatusCode)
        {
            var allowance = (await response.Content.ReadFromJsonAsync<AllowanceResponse>(cancellation))?.Allowance;
            // A null allowance or any other plan, such as "2gb", fails this check and throws.
            if (allowance?.Plan is "free" or "5gb" or "unlimited") return allowance;
            throw new JsonException("Unexpected allowance response.");
        }

        ErrorBody? body = null;
        try { body = await response.Content.ReadFromJsonAsync<ErrorBody>(cancellation); }
        catch (JsonException) { }
        var error = body?.Error;
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 with no error code, including a body that could not be parsed, counts as
            // Legacy.
            throw new AllowanceException(error switch
            {
                "allowance_disabled" => AllowanceError.Disabled,
                "reservation_not_found" => AllowanceError.ReservationEnded,
                "not_found" or null => AllowanceError.Legacy,
                _ => AllowanceError.Unavailable
            });
        }
        // A 405 means Legacy only for the status action; for other actions it falls through to
        // Unavailable.
        if (action == "status" && response.StatusCode == HttpStatusCode.MethodNotAllowed && error == "method_not_allowed")
            throw new AllowanceException(AllowanceError.Legacy);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new AllowanceException(AllowanceError.LinkRequired);
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            throw new AllowanceException(error switch
            {
                "allowance_exceeded" => AllowanceError.Limit,
                "too_many_reservations" => AllowanceError.SettlementPending,
                "reservation_closed" or "reservation_conflict" => AllowanceError.ReservationEnded,
                _ => AllowanceError.Unavailable
            });
        }

        // Any other status, such as 400 or 500, ends here.
        throw new AllowanceException(AllowanceError.Unavailable);
    }

    private async Task<HttpResponseMessage> Send(string path, object payload, CancellationToken cancellation)
    {
        // In sandbox, "status" is sent as "status?environment=Sandbox".
        var target = new Uri(endpoint, EnvironmentName == "Sandbox" ? path + "?environment=Sandbox" : path);
        using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        return await client.PostAsync(target, content, cancellation);
    }

    internal sealed record Link(string UserCode, string DeviceSecret, long ExpiresAtMs);
    internal sealed record Status(string State, Entitlement? Entitlement, string Environment);

    private sealed record AllowanceResponse(WirelessAllowance? Allowance);
    private sealed record ErrorBody(string? Error);
    internal sealed class InvalidLinkException : Exception;

    internal sealed record Entitlement(string Plan, string ProductId, long ExpiresAtMs)
    {
        public string? ActiveTitle(DateTimeOffset now)
        {
            // Expired entitlements have no title, and so does any plan other than the two listed.
            // For example, a "free" plan that has not yet expired still returns null.
            if (ExpiresAtMs <= now.ToUnixTimeMilliseconds()) return null;
            return Plan switch
            {
                "5gb" => "5 GB per day",
                "unlimited" => "Unlimited",
                _ => null
            };
        }
    }
}
