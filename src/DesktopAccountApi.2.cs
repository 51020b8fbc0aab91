/*
 * Wraps a device-linking and wireless-allowance HTTP service. Start obtains a user code and device
 * secret, GetStatus polls with that secret, Unlink releases it, and Allowance calls allowance
 * actions beside the device path. Every request goes through Send, which POSTs a JSON body
 * resolved against the endpoint. Post turns failures into InvalidLinkException or
 * HttpRequestException, while Allowance maps status codes and error strings to AllowanceException.
 * All instances share one static HttpClient.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Bellalia;

internal sealed class DesktopAccountApi
{
	internal sealed record Link(string UserCode, string DeviceSecret, long ExpiresAtMs);
	internal sealed record Status(string State, Entitlement? Entitlement, string Environment);
	internal sealed record Entitlement(string Plan, string ProductId, long ExpiresAtMs)
	{
		/// <summary>
		/// Gives a title only while the expiry is later than now: with ExpiresAtMs 1000, now at 999
		/// ms yields the plan title and now at 1000 ms yields null. Unknown plan names also yield
		/// null.
		/// </summary>
		public string? ActiveTitle(DateTimeOffset now) =>
			ExpiresAtMs > now.ToUnixTimeMilliseconds() ? Plan switch { "5gb" => "5 GB per day", "unlimited" => "Unlimited", _ => null } : null;
	}
	private sealed record AllowanceResponse(WirelessAllowance Allowance);
	private sealed record ErrorBody(string Error);
	internal sealed class InvalidLinkException : Exception;
	/// <summary>
	/// Redirects are not followed, so a 3xx response reaches Post or Allowance as a failed status.
	/// The 20-second timeout applies to every request.
	/// </summary>
	private static readonly HttpClient SharedClient = new(new HttpClientHandler
	{
		AllowAutoRedirect = false,
		UseCookies = false,
	})
	{
		Timeout = TimeSpan.FromSeconds(20),
	};
	private readonly Uri endpoint;
	private readonly HttpClient client;
	public string EnvironmentName { get; }
	public static bool SandboxConfigured => false;

	internal DesktopAccountApi(bool sandbox, Uri? endpoint = null)
	{
		EnvironmentName = sandbox ? "Sandbox" : "Production";
		this.endpoint = endpoint ?? new Uri("https://device-api.example/api/bellalia/device/");
		client = SharedClient;
	}

	public async Task<Link> Start(CancellationToken cancellation)
	{
		using var response = await Post("start", new { }, cancellation);
		var link = await response.Content.ReadFromJsonAsync<Link>(cancellation);
		// Rejects a missing or blank code, a code over 32 characters, an empty secret or one over
		// 512 characters, and an expiry already passed or beyond what DateTimeOffset can hold.
		return link == null || string.IsNullOrWhiteSpace(link.UserCode) || link.UserCode.Length > 32 || string.IsNullOrEmpty(link.DeviceSecret)
			|| link.DeviceSecret.Length > 512 || link.ExpiresAtMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() || link.ExpiresAtMs > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
			? throw new JsonException("Invalid device link response.")
			: link;
	}

	public async Task<Status> GetStatus(string secret, CancellationToken cancellation)
	{
		using var response = await Post("status", new { secret }, cancellation);
		var status = await response.Content.ReadFromJsonAsync<Status>(cancellation);
		// A status reporting another environment is rejected, so a Sandbox instance never accepts
		// a Production status.
		return status == null || status.Environment != EnvironmentName || status.State is not ("pending" or "linked")
			? throw new JsonException("Invalid device status response.")
			: status;
	}

	public async Task Unlink(string secret, CancellationToken cancellation) { using var response = await Post("unlink", new { secret }, cancellation); }

	/// <summary>
	/// On success the response is returned undisposed, and callers dispose it. For status and
	/// unlink only, a 404 whose body reads device_link_unavailable raises InvalidLinkException. An
	/// unparsable body is ignored and ends in HttpRequestException.
	/// </summary>
	private async Task<HttpResponseMessage> Post(string path, object payload, CancellationToken cancellation)
	{
		var response = await Send(path, payload, cancellation);
		if (response.IsSuccessStatusCode)
			return response;
		using (response)
		{
			if (path != "start" && response.StatusCode == HttpStatusCode.NotFound)
			{
				ErrorBody? error = null;
				try { error = await response.Content.ReadFromJsonAsync<ErrorBody>(cancellation); }
				catch (JsonException) { }
				if (error?.Error == "device_link_unavailable")
					throw new InvalidLinkException();
			}
		}
		throw new HttpRequestException("The device linking request could not be completed.");
	}

	public async Task<WirelessAllowance> Allowance(string action, object payload, CancellationToken cancellation)
	{
		// The leading "../" makes the allowance path resolve beside the device directory rather
		// than inside it.
		using var response = await Send("../allowance/" + action, payload, cancellation);
		if (response.IsSuccessStatusCode)
		{
			var allowance = (await response.Content.ReadFromJsonAsync<AllowanceResponse>(cancellation))?.Allowance;
			// A plan other than free, 5gb or unlimited counts as a malformed response.
			return allowance?.Plan is "free" or "5gb" or "unlimited" ? allowance : throw new JsonException("Unexpected allowance response.");
		}
		ErrorBody? body = null;
		try { body = await response.Content.ReadFromJsonAsync<ErrorBody>(cancellation); }
		catch (JsonException) { }
		var error = body?.Error;
		// A 404 with no readable error, or "not_found", maps to Legacy. Known error codes map to
		// specific reasons.
		if (response.StatusCode == HttpStatusCode.NotFound)
			throw new AllowanceException(error switch
			{
				"allowance_disabled" => AllowanceError.Disabled,
				"reservation_not_found" => AllowanceError.ReservationEnded,
				"not_found" or null => AllowanceError.Legacy,
				_ => AllowanceError.Unavailable,
			});
		// A 405 counts as Legacy only for the status action.
		if (action == "status" && response.StatusCode == HttpStatusCode.MethodNotAllowed && error == "method_not_allowed")
			throw new AllowanceException(AllowanceError.Legacy);
		if (response.StatusCode == HttpStatusCode.Unauthorized)
			throw new AllowanceException(AllowanceError.LinkRequired);
		if (response.StatusCode == HttpStatusCode.Conflict)
			throw new AllowanceException(error switch
			{
				"allowance_exceeded" => AllowanceError.Limit,
				"too_many_reservations" => AllowanceError.SettlementPending,
				"reservation_closed" or "reservation_conflict" => AllowanceError.ReservationEnded,
				_ => AllowanceError.Unavailable,
			});
		throw new AllowanceException(AllowanceError.Unavailable);
	}

	private async Task<HttpResponseMessage> Send(string path, object payload, CancellationToken cancellation)
	{
		// The query is added before resolution, so Sandbox "status" becomes
		// "status?environment=Sandbox".
		var uri = new Uri(endpoint, EnvironmentName == "Sandbox" ? path + "?environment=Sandbox" : path);
		using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
		return await client.PostAsync(uri, content, cancellation);
	}
}
