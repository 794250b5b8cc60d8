namespace PersonalRechnung.Services.Features;

public static class EditionsUebergang
{
    /// <summary>
    /// Frei → Basis oder Frei → Pro.
    /// </summary>
    public static bool IstHochstufungFreiZuBasisOderPro(AppEdition vorher, AppEdition jetzt)
        => vorher == AppEdition.Frei && jetzt is AppEdition.Basis or AppEdition.Pro;
}
