namespace Cyrifen.Core.Cloud;

/// <summary>Result of a single push attempt: <see cref="Ok"/> tells whether it succeeded, <see cref="Message"/> describes the outcome.</summary>
public sealed record CloudPushResult(bool Ok, string Message);
