/*
 * A typed HTTP client that wraps one HttpClient and maps each server endpoint to a method, sending
 * and reading JSON with the shared options below. Login, refresh and device login all end in
 * Apply, which stores the bearer token in the HttpClient's default headers and copies the session
 * fields into properties, so later calls are authenticated by that shared state. Calls should
 * follow that order: sign in first, RefreshAsync only after a login has stored a refresh token,
 * and SignOut or SignOutAsync to clear everything. Every response passes through EnsureAsync,
 * which turns any non-success status into a GatekeeperApiException before anything is parsed.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Entities;
using Gatekeeper.Domain.Security;

namespace Gatekeeper.Client;

/// <summary>
/// Session state lives in two places: the properties below and the HttpClient's
/// DefaultRequestHeaders. If a caller passes in an HttpClient that other code also uses, a login or
/// sign-out here changes the Authorization header for those users too.
/// </summary>
public sealed class GatekeeperApiClient
{
    /// <summary>
    /// Web defaults give camelCase names when writing and case-insensitive property matching when
    /// reading. The string enum converter sends enums as their names rather than numbers. It is
    /// public and static so other code can serialize the same shapes; every request body and
    /// response here uses it.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly HttpClient _http;

    public GatekeeperApiClient(HttpClient http) => _http = http;

    /// <summary>
    /// Builds its own HttpClient with a 20-second timeout. That limit applies to every call,
    /// uploads and PDF downloads included.
    /// </summary>
    public GatekeeperApiClient(Uri baseAddress)
        : this(new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(20) })
    {
    }

    public UserDto? CurrentUser { get; private set; }
    public DateTimeOffset? TokenExpiresAt { get; private set; }
    /// <summary>
    /// A null TokenExpiresAt makes the lifted comparison false, so the client counts as signed out
    /// until Apply has set both the user and a future expiry.
    /// </summary>
    public bool IsSignedIn => CurrentUser is not null && TokenExpiresAt > DateTimeOffset.UtcNow;
    public string? RefreshToken { get; private set; }
    /// <summary>
    /// Copied from the last login or refresh response and reset only by SignOut. MfaEnableAsync
    /// does not clear it.
    /// </summary>
    public bool MfaSetupRequired { get; private set; }

    /// <summary>
    /// A device-id login without proof. The TOTP code, challenge id and signature fields are sent
    /// as null.
    /// </summary>
    public Task<LoginResponseV2> LoginAsync(string username, string password, Guid? deviceId, string? appVersion, CancellationToken ct = default)
        => LoginCoreAsync(new LoginRequestV2(username, password, null, deviceId, null, null, appVersion), ct);

    public Task<LoginResponseV2> LoginAsync(string username, string password, string? totpCode, CancellationToken ct = default)
        => LoginCoreAsync(new LoginRequestV2(username, password, totpCode, null, null, null, null), ct);

    /// <summary>
    /// The challenge is fetched before any token exists, and its base64 nonce is decoded, signed
    /// with the device private key together with the device id, and sent back as base64 with the
    /// challenge id. A nonce that is not valid base64 throws FormatException before the login
    /// request is sent.
    /// </summary>
    public async Task<LoginResponseV2> LoginWithDeviceAsync(string username, string password, string? totpCode, Guid deviceId, byte[] devicePrivateKey, string? appVersion, CancellationToken ct = default)
    {
        var challenge = await ChallengeAsync(deviceId, ct);
        var signature = DeviceIdentity.SignChallenge(devicePrivateKey, deviceId, Convert.FromBase64String(challenge.NonceBase64));
        return await LoginCoreAsync(new LoginRequestV2(username, password, totpCode, deviceId, challenge.ChallengeId, Convert.ToBase64String(signature), appVersion), ct);
    }

    /// <summary>
    /// EnsureAsync throws before the body is read, so Apply runs only on success. A failed login
    /// leaves the previous session, header and properties untouched.
    /// </summary>
    private async Task<LoginResponseV2> LoginCoreAsync(LoginRequestV2 req, CancellationToken ct)
    {
        var res = await _http.PostAsJsonAsync("/auth/login", req, Json, ct);
        await EnsureAsync(res);
        var login = (await res.Content.ReadFromJsonAsync<LoginResponseV2>(Json, ct))!;
        Apply(login);
        return login;
    }

    /// <summary>
    /// Replaces the whole previous session. The header is set first, so any request issued after
    /// Apply returns carries the new access token.
    /// </summary>
    private void Apply(LoginResponseV2 login)
    {
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.AccessToken);
        CurrentUser = login.User;
        TokenExpiresAt = login.ExpiresAt;
        RefreshToken = login.RefreshToken;
        MfaSetupRequired = login.MfaSetupRequired;
    }

    /// <summary>
    /// Throws InvalidOperationException when nothing has signed in or after SignOut. The response
    /// has the same shape as a login and goes through Apply, so the stored refresh token is
    /// replaced by whatever the server returns.
    /// </summary>
    public async Task<LoginResponseV2> RefreshAsync(CancellationToken ct = default)
    {
        if (RefreshToken is null) throw new InvalidOperationException("No refresh token");
        var res = await _http.PostAsJsonAsync("/auth/refresh", new RefreshRequest(RefreshToken), Json, ct);
        await EnsureAsync(res);
        var login = (await res.Content.ReadFromJsonAsync<LoginResponseV2>(Json, ct))!;
        Apply(login);
        return login;
    }

    /// <summary>
    /// A POST with no body. The returned nonce and challenge id feed LoginWithDeviceAsync.
    /// </summary>
    public async Task<ChallengeResponse> ChallengeAsync(Guid deviceId, CancellationToken ct = default)
    {
        var res = await _http.PostAsync($"/devices/{deviceId}/challenge", null, ct);
        await EnsureAsync(res);
        return (await res.Content.ReadFromJsonAsync<ChallengeResponse>(Json, ct))!;
    }

    /// <summary>
    /// Sends the enrolment code and the device public key as base64. The session state is not
    /// changed; the response is only returned.
    /// </summary>
    public async Task<EnrolResponse> EnrolDeviceAsync(string code, byte[] devicePublicKey, string? appVersion, CancellationToken ct = default)
    {
        var res = await _http.PostAsJsonAsync("/devices/enrol", new EnrolRequest(code, Convert.ToBase64String(devicePublicKey), appVersion), Json, ct);
        await EnsureAsync(res);
        return (await res.Content.ReadFromJsonAsync<EnrolResponse>(Json, ct))!;
    }

    /// <summary>
    /// Posts an empty JSON object "{}" rather than no body.
    /// </summary>
    public Task<MfaSetupResponse> MfaSetupAsync(CancellationToken ct = default)
        => PostAsync<MfaSetupResponse>("/auth/mfa/setup", new { }, ct);

    /// <summary>
    /// Returns the updated user but does not assign CurrentUser or MfaSetupRequired. Those change
    /// only through Apply or SignOut.
    /// </summary>
    public Task<UserDto> MfaEnableAsync(string code, CancellationToken ct = default)
        => PostAsync<UserDto>("/auth/mfa/enable", new MfaCodeRequest(code), ct);

    public Task<MeDto> GetMeAsync(CancellationToken ct = default) => GetAsync<MeDto>("/auth/me", ct);
    public Task<DeviceDto> GetMyDeviceAsync(CancellationToken ct = default) => GetAsync<DeviceDto>("/devices/me", ct);

    /// <summary>
    /// The server logout is attempted only while a user is stored, sending an empty string when no
    /// refresh token exists. Its status is not checked, and any exception, cancellation included,
    /// is caught, so the local SignOut always runs afterwards.
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        try
        {
            if (CurrentUser is not null)
                await _http.PostAsJsonAsync("/auth/logout", new RefreshRequest(RefreshToken ?? ""), Json, ct);
        }
        catch { }
        SignOut();
    }

    /// <summary>
    /// Clears local state only and makes no network call. Afterwards IsSignedIn is false and
    /// RefreshAsync throws.
    /// </summary>
    public void SignOut()
    {
        _http.DefaultRequestHeaders.Authorization = null;
        CurrentUser = null;
        TokenExpiresAt = null;
        RefreshToken = null;
        MfaSetupRequired = false;
    }

    /// <summary>
    /// The wrappers from here on map one-to-one onto REST paths. Guids interpolated into a path use
    /// the default hyphenated format.
    /// </summary>
    public Task<List<UserDto>> GetUsersAsync(CancellationToken ct = default) => GetAsync<List<UserDto>>("/users", ct);
    public Task<UserDto> CreateUserAsync(CreateUserRequest req, CancellationToken ct = default) => PostAsync<UserDto>("/users", req, ct);
    public Task<UserDto> UpdateUserAsync(Guid id, UpdateUserRequest req, CancellationToken ct = default) => PutAsync<UserDto>($"/users/{id}", req, ct);
    public Task<UserDto> ResetUserPasswordAsync(Guid id, ResetPasswordRequest req, CancellationToken ct = default) => PostAsync<UserDto>($"/users/{id}/reset-password", req, ct);

    public Task<List<EventDto>> GetEventsAsync(CancellationToken ct = default) => GetAsync<List<EventDto>>("/events", ct);
    public Task<EventDto> CreateEventAsync(CreateEventRequest req, CancellationToken ct = default) => PostAsync<EventDto>("/events", req, ct);
    public Task<EventDto> UpdateEventAdmissionAsync(Guid eventId, EventAdmissionRequest req, CancellationToken ct = default) => PutAsync<EventDto>($"/events/{eventId}/admission", req, ct);
    public Task<RoleDto> CreateRoleAsync(Guid eventId, NameRequest req, CancellationToken ct = default) => PostAsync<RoleDto>($"/events/{eventId}/roles", req, ct);
    public Task<GateDto> CreateGateAsync(Guid eventId, GateRequest req, CancellationToken ct = default) => PostAsync<GateDto>($"/events/{eventId}/gates", req, ct);
    public Task<List<PrinterDto>> GetPrintersAsync(Guid eventId, CancellationToken ct = default) => GetAsync<List<PrinterDto>>($"/events/{eventId}/printers", ct);
    /// <summary>
    /// A 204 No Content means no printer, and is returned as null. Other failures throw. A success
    /// whose body is JSON null also yields null.
    /// </summary>
    public async Task<PrinterDto?> GetMyPrinterAsync(Guid eventId, CancellationToken ct = default)
    {
        var res = await _http.GetAsync($"/events/{eventId}/printers/mine", ct);
        if (res.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
        await EnsureAsync(res);
        return await res.Content.ReadFromJsonAsync<PrinterDto>(Json, ct);
    }
    public Task<PrinterDto> CreatePrinterAsync(Guid eventId, PrinterRequest req, CancellationToken ct = default) => PostAsync<PrinterDto>($"/events/{eventId}/printers", req, ct);
    public Task<PrinterDto> UpdatePrinterAsync(Guid eventId, Guid id, PrinterRequest req, CancellationToken ct = default) => PutAsync<PrinterDto>($"/events/{eventId}/printers/{id}", req, ct);
    /// <summary>
    /// Deletes read no response body; only the status is checked.
    /// </summary>
    public async Task DeletePrinterAsync(Guid eventId, Guid id, CancellationToken ct = default) => await EnsureAsync(await _http.DeleteAsync($"/events/{eventId}/printers/{id}", ct));
    public Task<RoleDto> UpdateRoleAsync(Guid eventId, Guid id, NameRequest req, CancellationToken ct = default) => PutAsync<RoleDto>($"/events/{eventId}/roles/{id}", req, ct);
    public async Task DeleteRoleAsync(Guid eventId, Guid id, CancellationToken ct = default) => await EnsureAsync(await _http.DeleteAsync($"/events/{eventId}/roles/{id}", ct));
    public Task<GateDto> UpdateGateAsync(Guid eventId, Guid id, GateRequest req, CancellationToken ct = default) => PutAsync<GateDto>($"/events/{eventId}/gates/{id}", req, ct);
    public async Task DeleteGateAsync(Guid eventId, Guid id, CancellationToken ct = default) => await EnsureAsync(await _http.DeleteAsync($"/events/{eventId}/gates/{id}", ct));
    public Task<EventDto> GetEventAsync(Guid eventId, CancellationToken ct = default) => GetAsync<EventDto>($"/events/{eventId}", ct);
    public Task<List<RoleDto>> GetRolesAsync(Guid eventId, CancellationToken ct = default) => GetAsync<List<RoleDto>>($"/events/{eventId}/roles", ct);
    public Task<List<GateDto>> GetGatesAsync(Guid eventId, CancellationToken ct = default) => GetAsync<List<GateDto>>($"/events/{eventId}/gates", ct);

    /// <summary>
    /// The filter and paging values come from QueryString, and the "?" is always written even when
    /// that string is empty.
    /// </summary>
    public Task<PagedResult<AttendeeDto>> GetAttendeesAsync(Guid eventId, AttendeeQuery q, CancellationToken ct = default)
        => GetAsync<PagedResult<AttendeeDto>>($"/events/{eventId}/attendees?{QueryString(q)}", ct);
    public Task<AttendeeDto> GetAttendeeAsync(Guid eventId, Guid id, CancellationToken ct = default)
        => GetAsync<AttendeeDto>($"/events/{eventId}/attendees/{id}", ct);
    public Task<AttendeeDto> CreateAttendeeAsync(Guid eventId, AttendeeRequest req, CancellationToken ct = default)
        => PostAsync<AttendeeDto>($"/events/{eventId}/attendees", req, ct);
    public Task<AttendeeDto> UpdateAttendeeAsync(Guid eventId, Guid id, AttendeeRequest req, CancellationToken ct = default)
        => PutAsync<AttendeeDto>($"/events/{eventId}/attendees/{id}", req, ct);
    public async Task DeleteAttendeeAsync(Guid eventId, Guid id, CancellationToken ct = default)
        => await EnsureAsync(await _http.DeleteAsync($"/events/{eventId}/attendees/{id}", ct));
    public Task<BadgeTokenDto> GetBadgeTokenAsync(Guid eventId, Guid id, CancellationToken ct = default)
        => GetAsync<BadgeTokenDto>($"/events/{eventId}/attendees/{id}/badge-token", ct);
    public Task<AttendeeDto> MarkBadgePrintedAsync(Guid eventId, Guid id, CancellationToken ct = default)
        => PostAsync<AttendeeDto>($"/events/{eventId}/attendees/{id}/badge/printed", new { }, ct);
    public Task<BadgeTokenDto> ReissueBadgeAsync(Guid eventId, Guid id, ReissueRequest req, CancellationToken ct = default)
        => PostAsync<BadgeTokenDto>($"/events/{eventId}/attendees/{id}/badge/reissue", req, ct);
    public Task<AttendeeDto> HandOverBadgeAsync(Guid eventId, Guid id, HandoverRequest req, CancellationToken ct = default)
        => PostAsync<AttendeeDto>($"/events/{eventId}/attendees/{id}/badge/handover", req, ct);
    public Task<List<HistoryEntryDto>> GetHistoryAsync(Guid eventId, Guid id, CancellationToken ct = default)
        => GetAsync<List<HistoryEntryDto>>($"/events/{eventId}/attendees/{id}/history", ct);

    /// <summary>
    /// A 404 is returned as null, meaning no photo. Any other failure throws, and success returns
    /// the raw image bytes.
    /// </summary>
    public async Task<byte[]?> GetAttendeePhotoAsync(Guid eventId, Guid id, CancellationToken ct = default)
    {
        var res = await _http.GetAsync($"/events/{eventId}/attendees/{id}/photo", ct);
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        await EnsureAsync(res);
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    public Task<ScanUploadResponse> UploadScansAsync(Guid eventId, ScanUploadRequest req, CancellationToken ct = default)
        => PostAsync<ScanUploadResponse>($"/events/{eventId}/scans", req, ct);

    /// <summary>
    /// page and pageSize are always sent. The other filters are added only when present. search is
    /// trimmed and escaped, while outcome is escaped but not trimmed. For example, page 2, size 50
    /// and search "  Ann Lee " give page=2&amp;pageSize=50&amp;search=Ann%20Lee.
    /// </summary>
    public Task<PagedResult<ScanLogDto>> GetScansAsync(Guid eventId, string? search, Guid? gateId, ScanDirection? direction, string? outcome, int page, int pageSize, CancellationToken ct = default)
    {
        var parts = new List<string> { $"page={page}", $"pageSize={pageSize}" };
        if (!string.IsNullOrWhiteSpace(search)) parts.Add("search=" + Uri.EscapeDataString(search.Trim()));
        if (gateId is not null) parts.Add($"gateId={gateId}");
        // The direction is written through the enum's ToString, which gives its name rather than
        // its number.
        if (direction is not null) parts.Add($"direction={direction}");
        if (!string.IsNullOrWhiteSpace(outcome)) parts.Add("outcome=" + Uri.EscapeDataString(outcome));
        return GetAsync<PagedResult<ScanLogDto>>($"/events/{eventId}/scans?{string.Join('&', parts)}", ct);
    }

    public Task<List<GateActivityDto>> GetGateActivityAsync(Guid eventId, CancellationToken ct = default)
        => GetAsync<List<GateActivityDto>>($"/events/{eventId}/scans/by-gate", ct);

    /// <summary>
    /// Returns the CSV as raw bytes; the caller decides the encoding.
    /// </summary>
    public async Task<byte[]> ExportScansCsvAsync(Guid eventId, CancellationToken ct = default)
    {
        var res = await _http.GetAsync($"/events/{eventId}/scans/export.csv", ct);
        await EnsureAsync(res);
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    public Task<AttendanceResponse> GetAttendanceAsync(Guid eventId, AttendeeQuery q, CancellationToken ct = default)
        => GetAsync<AttendanceResponse>($"/events/{eventId}/attendance?{QueryString(q)}", ct);

    public Task<SyncResponse> SyncAsync(Guid eventId, DateTimeOffset? since, CancellationToken ct = default)
        => SyncAsync(eventId, since, null, null, ct);

    /// <summary>
    /// Each parameter is added only when non-null, and the "?" is left off entirely when none are.
    /// since uses the round-trip "O" format, and escaping it turns the ":" and any "+" in the
    /// offset into %3A and %2B. Left as a bare "+", it would be read back as a space by form
    /// decoders.
    /// </summary>
    public Task<SyncResponse> SyncAsync(Guid eventId, DateTimeOffset? since, int? outboxDepth, string? appVersion, CancellationToken ct = default)
    {
        var parts = new List<string>();
        if (since is not null) parts.Add("since=" + Uri.EscapeDataString(since.Value.ToString("O")));
        if (outboxDepth is not null) parts.Add("outboxDepth=" + outboxDepth.Value);
        if (appVersion is not null) parts.Add("appVersion=" + Uri.EscapeDataString(appVersion));
        return GetAsync<SyncResponse>($"/events/{eventId}/sync{(parts.Count > 0 ? "?" + string.Join('&', parts) : "")}", ct);
    }

    public Task<List<BadgeTemplateDto>> GetBadgeTemplatesAsync(CancellationToken ct = default)
        => GetAsync<List<BadgeTemplateDto>>("/badge-templates", ct);
    public Task<List<BadgeTypeDto>> GetBadgeTypesAsync(Guid eventId, CancellationToken ct = default)
        => GetAsync<List<BadgeTypeDto>>($"/events/{eventId}/badge-types", ct);
    public Task<BadgeTypeDto> CreateBadgeTypeAsync(Guid eventId, BadgeTypeRequest req, CancellationToken ct = default)
        => PostAsync<BadgeTypeDto>($"/events/{eventId}/badge-types", req, ct);
    public Task<BadgeTypeDto> UpdateBadgeTypeAsync(Guid eventId, Guid id, BadgeTypeRequest req, CancellationToken ct = default)
        => PutAsync<BadgeTypeDto>($"/events/{eventId}/badge-types/{id}", req, ct);
    public async Task DeleteBadgeTypeAsync(Guid eventId, Guid id, CancellationToken ct = default)
        => await EnsureAsync(await _http.DeleteAsync($"/events/{eventId}/badge-types/{id}", ct));
    /// <summary>
    /// A POST with no body that returns the rendered bytes. attendeeId is added as a query
    /// parameter only when given.
    /// </summary>
    public Task<byte[]> PreviewBadgeTypeAsync(Guid eventId, Guid id, Guid? attendeeId = null, CancellationToken ct = default)
        => PostBytesAsync($"/events/{eventId}/badge-types/{id}/preview" + (attendeeId is null ? "" : $"?attendeeId={attendeeId}"), ct);
    public Task<byte[]> RenderBadgeAsync(Guid eventId, Guid attendeeId, Guid? badgeTypeId = null, CancellationToken ct = default)
        => PostBytesAsync($"/events/{eventId}/attendees/{attendeeId}/badge/render" + (badgeTypeId is null ? "" : $"?badgeTypeId={badgeTypeId}"), ct);

    public Task<List<PrintJobDto>> GetPrintJobsAsync(Guid eventId, CancellationToken ct = default)
        => GetAsync<List<PrintJobDto>>($"/events/{eventId}/print-jobs", ct);
    public Task<PrintJobDto> GetPrintJobAsync(Guid eventId, Guid jobId, CancellationToken ct = default)
        => GetAsync<PrintJobDto>($"/events/{eventId}/print-jobs/{jobId}", ct);
    public Task<PrintJobDto> CreatePrintJobAsync(Guid eventId, CreatePrintJobRequest req, CancellationToken ct = default)
        => PostAsync<PrintJobDto>($"/events/{eventId}/print-jobs", req, ct);
    /// <summary>
    /// ResponseHeadersRead lets SendAsync return once the headers arrive. The body is then read in
    /// full by ReadAsByteArrayAsync. Both the request and the response are disposed when the method
    /// exits.
    /// </summary>
    public async Task<byte[]> GetPrintJobPdfAsync(Guid eventId, Guid jobId, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/events/{eventId}/print-jobs/{jobId}/pdf");
        using var res = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await EnsureAsync(res);
        return await res.Content.ReadAsByteArrayAsync(ct);
    }
    /// <summary>
    /// These print-job actions post no body and read no response; only the status is checked.
    /// </summary>
    public async Task RetryPrintJobAsync(Guid eventId, Guid jobId, CancellationToken ct = default)
        => await EnsureAsync(await _http.PostAsync($"/events/{eventId}/print-jobs/{jobId}/retry", null, ct));
    public async Task CancelPrintJobAsync(Guid eventId, Guid jobId, CancellationToken ct = default)
        => await EnsureAsync(await _http.PostAsync($"/events/{eventId}/print-jobs/{jobId}/cancel", null, ct));
    public async Task MarkPrintJobPrintedAsync(Guid eventId, Guid jobId, CancellationToken ct = default)
        => await EnsureAsync(await _http.PostAsync($"/events/{eventId}/print-jobs/{jobId}/printed", null, ct));

    /// <summary>
    /// The file is streamed as application/octet-stream under the form field "file". Disposing the
    /// form also disposes the StreamContent, and with it the caller's stream, so that stream cannot
    /// be reused after this returns.
    /// </summary>
    public async Task<ImportBatchDto> UploadImportAsync(Guid eventId, string fileName, Stream file, CancellationToken ct = default)
    {
        using var form = new MultipartFormDataContent();
        var content = new StreamContent(file);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(content, "file", fileName);
        var res = await _http.PostAsync($"/events/{eventId}/imports", form, ct);
        await EnsureAsync(res);
        return (await res.Content.ReadFromJsonAsync<ImportBatchDto>(Json, ct))!;
    }
    public Task<ImportBatchDto> GetImportAsync(Guid eventId, Guid batchId, CancellationToken ct = default)
        => GetAsync<ImportBatchDto>($"/events/{eventId}/imports/{batchId}", ct);
    /// <summary>
    /// page defaults to 1 and pageSize to 200. status is added only when set, and is written as its
    /// enum name.
    /// </summary>
    public Task<PagedResult<ImportRowDto>> GetImportRowsAsync(Guid eventId, Guid batchId, ImportRowStatus? status, int page = 1, int pageSize = 200, CancellationToken ct = default)
        => GetAsync<PagedResult<ImportRowDto>>($"/events/{eventId}/imports/{batchId}/rows?page={page}&pageSize={pageSize}{(status is null ? "" : "&status=" + status)}", ct);
    public Task<ImportBatchDto> RemapImportAsync(Guid eventId, Guid batchId, ImportMappingRequest req, CancellationToken ct = default)
        => PutAsync<ImportBatchDto>($"/events/{eventId}/imports/{batchId}/mapping", req, ct);
    /// <summary>
    /// Posts "{}" as the body.
    /// </summary>
    public Task<ImportCommitResponse> CommitImportAsync(Guid eventId, Guid batchId, CancellationToken ct = default)
        => PostAsync<ImportCommitResponse>($"/events/{eventId}/imports/{batchId}/commit", new { }, ct);
    public async Task<byte[]> GetImportErrorsCsvAsync(Guid eventId, Guid batchId, CancellationToken ct = default)
    {
        var res = await _http.GetAsync($"/events/{eventId}/imports/{batchId}/errors.csv", ct);
        await EnsureAsync(res);
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task<AttendeeDto> UploadPhotoAsync(Guid eventId, Guid attendeeId, string fileName, Stream file, CancellationToken ct = default)
    {
        using var form = new MultipartFormDataContent();
        var content = new StreamContent(file);
        // The content type comes only from the extension. "Photo.PNG" matches case-insensitively
        // and is sent as image/png, while any other name, such as "a.webp", is labelled
        // image/jpeg.
        content.Headers.ContentType = new MediaTypeHeaderValue(fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
        form.Add(content, "file", fileName);
        var res = await _http.PostAsync($"/events/{eventId}/attendees/{attendeeId}/photo", form, ct);
        await EnsureAsync(res);
        return (await res.Content.ReadFromJsonAsync<AttendeeDto>(Json, ct))!;
    }

    public async Task<byte[]> ExportAttendeesAsync(Guid eventId, AttendeeQuery q, string format, CancellationToken ct = default)
    {
        // format goes straight into the path, so "csv" requests export.csv. The record "with"
        // copies the query with Page forced to 1 and leaves every other filter as it was, PageSize
        // included.
        var res = await _http.GetAsync($"/events/{eventId}/attendees/export.{format}?{QueryString(q with { Page = 1 })}", ct);
        await EnsureAsync(res);
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task<PhotoZipResult> UploadPhotosZipAsync(Guid eventId, string fileName, Stream zip, CancellationToken ct = default)
    {
        using var form = new MultipartFormDataContent();
        var content = new StreamContent(zip);
        // Labelled application/zip. As in the other uploads, the caller's stream is disposed along
        // with the form.
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        form.Add(content, "file", fileName);
        var res = await _http.PostAsync($"/events/{eventId}/photos.zip", form, ct);
        await EnsureAsync(res);
        return (await res.Content.ReadFromJsonAsync<PhotoZipResult>(Json, ct))!;
    }

    /// <summary>
    /// Shared by badge preview and render: a POST with no body whose raw response bytes are
    /// returned.
    /// </summary>
    private async Task<byte[]> PostBytesAsync(string url, CancellationToken ct)
    {
        var res = await _http.PostAsync(url, null, ct);
        await EnsureAsync(res);
        return await res.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Builds the attendee filter query in a fixed order and skips null values. Each value goes
    /// through ToString and is then escaped, so a Search of a&amp;b becomes search=a%26b, a Guid
    /// takes its hyphenated form and an enum its name. An empty string is not null and still yields
    /// a key with no value, as in "search=".
    /// </summary>
    private static string QueryString(AttendeeQuery q)
    {
        var parts = new List<string>();
        void Add(string k, object? v) { if (v is not null) parts.Add(k + "=" + Uri.EscapeDataString(v.ToString()!)); }
        Add("country", q.Country);
        Add("roleId", q.RoleId);
        Add("state", q.State);
        Add("badgeStatus", q.BadgeStatus);
        Add("search", q.Search);
        Add("page", q.Page);
        Add("pageSize", q.PageSize);
        return string.Join('&', parts);
    }

    /// <summary>
    /// GetAsync, PostAsync and PutAsync share one pattern: send, let EnsureAsync throw on failure,
    /// then deserialize with the shared options.
    /// </summary>
    private async Task<T> GetAsync<T>(string url, CancellationToken ct)
    {
        var res = await _http.GetAsync(url, ct);
        await EnsureAsync(res);
        return (await res.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }

    private async Task<T> PostAsync<T>(string url, object body, CancellationToken ct)
    {
        var res = await _http.PostAsJsonAsync(url, body, Json, ct);
        await EnsureAsync(res);
        return (await res.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }

    private async Task<T> PutAsync<T>(string url, object body, CancellationToken ct)
    {
        var res = await _http.PutAsJsonAsync(url, body, Json, ct);
        await EnsureAsync(res);
        return (await res.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }

    /// <summary>
    /// On failure the error body is read as text and thrown with the numeric status, so a 404 Not
    /// Found gives GatekeeperApiException(404, body). Callers use this status to tell errors apart.
    /// </summary>
    private static async Task EnsureAsync(HttpResponseMessage res)
    {
        if (res.IsSuccessStatusCode) return;
        var body = await res.Content.ReadAsStringAsync();
        throw new GatekeeperApiException((int)res.StatusCode, body);
    }

    /// <summary>
    /// The response shape for /auth/me. Under the Web options the JSON keys match
    /// case-insensitively, and Role is read from its enum name.
    /// </summary>
    public sealed record MeDto(Guid Id, string Username, StaffRole Role, IReadOnlyList<string> Countries, Guid? DeviceId, bool MfaSetupPending);
}
