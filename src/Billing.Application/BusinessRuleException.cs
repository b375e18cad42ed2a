namespace Billing.Application;

/// <summary>Raised when an operation breaks a business rule; the message is meant for the user.</summary>
public sealed class BusinessRuleException : Exception
{
    /// <summary>
    /// The message is shown to the user as it stands, so it should be plain and free of technical
    /// detail.
    /// </summary>
    public BusinessRuleException(string message) : base(message)
    {
    }
}
