namespace Gatekeeper.Domain;

public enum EventStatus { Draft, Active, Closed }

public enum BadgeStatus { NotPrinted, Printed, HandedOver, Revoked }

public enum AttendeeState { None, In, Out }

/// <summary>
/// Starts at 1, so a default value of 0 is not a valid direction.
/// </summary>
public enum ScanDirection { In = 1, Out = 2 }

public enum ScanResult
{
    /// <summary>
    /// Values below 10 are accepted scan results or warnings; values from 10 up are rejections.
    /// </summary>
    Ok = 0,
    DuplicateIn = 1,
    OutWithoutIn = 2,
    Revoked = 10,
    Replay = 11,
    InvalidSignature = 12,
    UnknownBadge = 13,
    WrongEvent = 14,
}

public enum AdmissionMode { ConfirmIdentity, Automatic }

/// <summary>
/// Numbered from 1, so an unset value of 0 matches no role.
/// </summary>
public enum StaffRole { Admin = 1, EventManager = 2, RegistrationDesk = 3, GateStaff = 4 }

public enum UserStatus { Active, Disabled }

public enum DeviceMode { Desk, GateIn, GateOut }

public enum HandoverReason { Initial, Reissue }

public enum ReissueReason { Lost, Damaged, Corrected, Other }
