/*
 * Maps a named printer of an event to a Windows printer name, with an optional location and a
 * default flag.
 */
namespace Gatekeeper.Domain.Entities;

public class Printer
{
    public Guid Id { get; set; }
    public Guid EventId { get; set; }
    public string Name { get; set; } = "";
    public string WindowsPrinterName { get; set; } = "";
    public bool IsDefault { get; set; }
    public string? Location { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
