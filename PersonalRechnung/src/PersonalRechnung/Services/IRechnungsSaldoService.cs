using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

/// <summary>Zahlungsstatus einer Rechnung: bereits bezahlt, offen, voll bezahlt.</summary>
public interface IRechnungsSaldoService
{
    Money GetBereitsBezahlt(Rechnung rechnung);
    Money GetOffenerBetrag(Rechnung rechnung);
    bool IsVollBezahlt(Rechnung rechnung);
}
