/*
 * Lets an invoice be selected for the parent's payment and reports what stays open on it once the
 * payment amount is spread over the selected invoices in list order.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Core.Models;
namespace PersonalRechnung.ViewModels;

public sealed partial class PassendeRechnungSelectionItem(Rechnung rechnung, PaymentViewModel parent) : ObservableObject
{
    private readonly PaymentViewModel _parent = parent;

    [ObservableProperty] private bool isSelected;

    public Rechnung Rechnung { get; } = rechnung;

    public decimal OffenNachZuordnung
    {
        get
        {
            var verbleibend = _parent.Zahlung.Betrag.ToDecimal();
            foreach (var item in _parent.PassendeRechnungen)
            {
                if (!item.IsSelected)
                    continue;

                // Selected invoices take what remains in list order, each capped at its open
                // amount: a payment of 100 over open amounts of 60 then 70 leaves 0 and 30 open.
                var zugeordnet = Math.Min(verbleibend, item.Rechnung.OffenerBetrag.ToDecimal());
                if (ReferenceEquals(item, this))
                    return item.Rechnung.OffenerBetrag.ToDecimal() - zugeordnet;

                verbleibend -= zugeordnet;
                if (verbleibend <= 0)
                    break;
            }

            // This item is unselected, or the payment was used up before reaching it, so nothing
            // is allocated to it.
            return Rechnung.OffenerBetrag.ToDecimal();
        }
    }
}
