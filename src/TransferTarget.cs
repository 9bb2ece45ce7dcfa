/*
 * Describes a transfer destination by name and number, online unless stated otherwise.
 */
namespace Softphone;

public sealed record TransferTarget(string Name, string Number, TransferKind Kind, bool Online = true);
