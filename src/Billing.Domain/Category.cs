/*
 * A category row with an integer Id and a Name that defaults to "".
 */
namespace Billing.Domain;

public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
