using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

/// <summary>
/// API request payload for creating or updating an attendee.
/// </summary>
/// <param name="FirstName">The attendee's first name.</param>
/// <param name="LastName">The attendee's last name.</param>
/// <param name="CountryCode">The ISO country code for the attendee.</param>
/// <param name="RoleId">The attendee's role identifier.</param>
/// <param name="Organisation">The optional organisation for the attendee.</param>
/// <param name="ExternalId">The optional external identifier used during imports.</param>
/// <param name="Email">The optional email address for the attendee.</param>
/// <param name="Phone">The optional phone number for the attendee.</param>
/// <param name="PhotoPath">The optional photo path for the attendee.</param>
public record AttendeeRequest(
    string FirstName,
    string LastName,
    string CountryCode,
    Guid RoleId,
    string? Organisation = null,
    string? ExternalId = null,
    string? Email = null,
    string? Phone = null,
    string? PhotoPath = null);

/// <summary>
/// Filters and pagination for the admin attendee list.
/// </summary>
/// <param name="Country">The optional country filter.</param>
/// <param name="RoleId">The optional role filter.</param>
/// <param name="State">The optional attendee state filter.</param>
/// <param name="BadgeStatus">The optional badge status filter.</param>
/// <param name="Search">The optional free-text search filter.</param>
/// <param name="Page">The page number to return.</param>
/// <param name="PageSize">The number of results per page.</param>
public record AttendeeQuery(
    string? Country = null,
    Guid? RoleId = null,
    AttendeeState? State = null,
    BadgeStatus? BadgeStatus = null,
    string? Search = null,
    int Page = 1,
    int PageSize = 50);

/// <summary>
/// Standard pagination wrapper.
/// </summary>
/// <typeparam name="T">The item type in the paged result.</typeparam>
/// <param name="Items">The items on the current page.</param>
/// <param name="Page">The current page number.</param>
/// <param name="PageSize">The page size used for the query.</param>
/// <param name="Total">The total number of matching items.</param>
public record PagedResult<T>(IReadOnlyList<T> Items, int Page, int PageSize, int Total);

/// <summary>
/// QR/NFC token for printing and scanning.
/// </summary>
/// <param name="AttendeeId">The attendee identifier the token belongs to.</param>
/// <param name="BadgeVersion">The badge version encoded into the payload.</param>
/// <param name="Payload">The compact badge payload string.</param>
public record BadgeTokenDto(Guid AttendeeId, int BadgeVersion, string Payload);

/// <summary>
/// Request to reissue a badge.
/// </summary>
/// <param name="Reason">The reason the badge was reissued.</param>
/// <param name="Note">The optional operator note.</param>
public record ReissueRequest(ReissueReason Reason, string? Note);

/// <summary>
/// Request to mark a badge as handed over to the attendee.
/// </summary>
/// <param name="IdChecked">Whether the attendee ID was checked before handover.</param>
/// <param name="Note">The optional operator note.</param>
/// <param name="DeviceId">The optional device identifier that performed the handover.</param>
public record HandoverRequest(bool IdChecked, string? Note, Guid? DeviceId);
