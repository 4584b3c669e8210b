namespace Gatekeeper.Domain;

public enum SystemRole { SuperAdmin, Support }
public enum StaffRole { EventManager, RegistrationDesk, GateStaff }
public enum EventStatus { Draft, Active, Closed }
public enum BadgeStatus { Active, Revoked }
public enum ProvisioningJobStatus { Pending, Running, Succeeded, Failed }
public enum DeviceType { Mobile, Integration, PrinterAgent }
/// <summary>
/// Only In changes presence to In; ScanEvaluator treats any state other than In as absent for Out
/// scans.
/// </summary>
public enum ScanDirection { In, Out }

/// <summary>Outcome of processing one scan. The set is closed: clients switch on these.</summary>
public enum ScanResult
{
    /// <summary>
    /// Values 0–9 are admitted outcomes; IsDenied relies on every denial being numbered 10 or
    /// above, so new denials must be appended after Replay.
    /// </summary>
    Ok,
    DuplicateIn,
    OutWithoutIn,
    // Denials start at 10.
    Replay = 10,
    UnknownBadge,
    InvalidSignature,
    WrongEvent,
    Revoked,
}

public static class StaffRoleExtensions
{
    /// <summary>Staff of these roles work through the event's assignment list.</summary>
    public static bool UsesAssignedEvents(this StaffRole r) =>
        r is StaffRole.EventManager or StaffRole.GateStaff;

    /// <summary>Staff of these roles must sign in on their assigned device.</summary>
    public static bool IsDeviceBound(this StaffRole r) => r == StaffRole.RegistrationDesk;
}
