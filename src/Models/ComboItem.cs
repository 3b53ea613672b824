/*
 * Pairs display text with a nullable id, and ToString returns only the text.
 */
namespace ComputerSalesApp.Models;

internal sealed class ComboItem
{
    public string Text { get; init; } = string.Empty;
    public int? Id { get; init; }

    public override string ToString() => Text;
}
