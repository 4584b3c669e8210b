/*
 * Defines a named gate of an event with an optional location. Direction defaults to In.
 */
using Gatekeeper.Domain;

namespace Gatekeeper.Domain.Entities;

public class Gate
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }
    public string Name { get; set; } = "";
    public ScanDirection Direction { get; set; } = ScanDirection.In;
    public string? Location { get; set; }
}
