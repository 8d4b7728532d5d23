namespace Rensadex.Contracts.Services;

/// <summary>
/// The answer to a resource query: its value and twin version when it succeeded, else a failure
/// code and message. The receipt id is the query's correlation id.
/// </summary>
public sealed record QueryReceipt(Guid ReceiptId, bool Success, object? Value, long Version, string? FailureCode, string? FailureMessage);
