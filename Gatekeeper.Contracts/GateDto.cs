/*
 * Gate records: GateRequest may omit Direction, which then stays null, unlike GateDto's required
 * Direction.
 */
using Gatekeeper.Domain;

namespace Gatekeeper.Contracts;

public record GateDto(Guid Id, string Name, string Location, ScanDirection Direction);
public record GateRequest(string Name, string Location, ScanDirection? Direction = null);
