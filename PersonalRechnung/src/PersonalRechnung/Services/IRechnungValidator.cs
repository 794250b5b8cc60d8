/*
 * Two validation levels, draft and final, each returning a read-only list of strings for a
 * Rechnung.
 */
using System.Collections.Generic;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

public interface IRechnungValidator
{
    IReadOnlyList<string> ValidateForDraft(Rechnung rechnung);
    IReadOnlyList<string> ValidateForFinal(Rechnung rechnung);
}
