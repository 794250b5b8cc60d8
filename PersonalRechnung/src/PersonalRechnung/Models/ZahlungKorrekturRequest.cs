/*
 * Names the payment to correct, an optional reason, and the replacement payment data.
 */
namespace PersonalRechnung.Models;

public sealed class ZahlungKorrekturRequest
{
    public Guid ZahlungId { get; set; }
    public string? Grund { get; set; }
    public ZahlungVerteilenRequest NeueZahlung { get; set; } = new();
}
