/*
 * Supplies required and optional template tokens for each pairing of DocumentKind and TaxRegime.
 */
using System.Collections.Generic;

namespace PersonalRechnung.Printing;

public interface IDocTypeRequirements
{
    IReadOnlyList<string> RequiredTokens(DocumentKind kind, TaxRegime regime);

    IReadOnlyList<string> OptionalTokens(DocumentKind kind, TaxRegime regime);
}
