/*
 * Per DocumentKind, lists placeholder definitions and answers whether a token is known or
 * required.
 */
using System.Collections.Generic;

namespace PersonalRechnung.Printing;

public interface IPlaceholderCatalog
{
    IReadOnlyList<PlaceholderDef> For(DocumentKind kind);
    bool IsKnown(DocumentKind kind, string token);
    bool IsRequired(DocumentKind kind, string token);
}
