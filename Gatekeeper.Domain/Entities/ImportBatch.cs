/*
 * Declares only the status enums for import batches and their rows.
 */
namespace Gatekeeper.Domain.Entities;

public enum ImportStatus { Validated, Imported, Cancelled }

public enum ImportRowStatus { Ok, Warning, Error }
