namespace Billing.Domain;

/// <summary>The last number issued for one numbering key, e.g. "INV:2026-27".</summary>
public class DocumentSequence
{
    public string Key { get; set; } = "";
    public int LastNumber { get; set; }
}
