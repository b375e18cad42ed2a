namespace Billing.Domain;

public static class Money
{
    /// <summary>Rounds half away from zero, as bills are rounded (0.125 becomes 0.13, not 0.12).</summary>
    public static decimal Round(decimal value, int decimals) =>
        Math.Round(value, decimals, MidpointRounding.AwayFromZero);
}
