namespace Gatekeeper.Domain;

public enum SystemRole { SuperAdmin, Support }

/// <summary>
/// Numbered from 1, so an unset value of 0 matches no role.
/// </summary>
public enum StaffRole { Admin = 1, EventManager = 2, RegistrationDesk = 3, GateStaff = 4 }
public enum EventStatus { Draft, Active, Closed }

public enum BadgeStatus { NotPrinted, Printed, HandedOver, Revoked }
public enum ProvisioningJobStatus { Pending, Running, Succeeded, Failed }
public enum DeviceType { Mobile, Integration, PrinterAgent }

public enum AttendeeState { None, In, Out }

/// <summary>
/// Only In changes presence to In; ScanEvaluator treats any state other than In as absent for Out
/// scans.
/// Starts at 1, so a default value of 0 is not a valid direction.
/// </summary>
public enum ScanDirection { In = 1, Out = 2 }

/// <summary>Outcome of processing one scan. The set is closed: clients switch on these.</summary>
public enum ScanResult
{
    /// <summary>
    /// Values 0–9 are admitted outcomes; IsDenied relies on every denial being numbered 10 or
    /// above, so new denials must be appended after Replay.
    /// Values below 10 are accepted scan results or warnings; values from 10 up are rejections.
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

public enum AdmissionMode { ConfirmIdentity, Automatic }

public enum UserStatus { Active, Disabled }

public enum DeviceMode { Desk, GateIn, GateOut }

public enum HandoverReason { Initial, Reissue }

public enum ReissueReason { Lost, Damaged, Corrected, Other }

public static class StaffRoleExtensions
{
    /// <summary>Staff of these roles work through the event's assignment list.</summary>
    public static bool UsesAssignedEvents(this StaffRole r) =>
        r is StaffRole.EventManager or StaffRole.GateStaff;

    /// <summary>Staff of these roles must sign in on their assigned device.</summary>
    public static bool IsDeviceBound(this StaffRole r) => r == StaffRole.RegistrationDesk;
}
