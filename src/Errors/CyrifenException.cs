/*
 * Exception wrapper whose message is the wrapped ClientError's Message.
 */
namespace Cyrifen.Core.Errors;

/// <summary>Carries a user-facing ClientError.</summary>
public sealed class CyrifenException : Exception
{
    public ClientError Error { get; }
    public CyrifenException(ClientError error) : base(error.Message) => Error = error;
}
