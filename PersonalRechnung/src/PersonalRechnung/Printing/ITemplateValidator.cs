/*
 * Validates a template's token set for a kind and regime, using a string predicate for data
 * availability.
 */
using System;
using System.Collections.Generic;

namespace PersonalRechnung.Printing;

public interface ITemplateValidator
{
    TemplateValidationResult Validate(
        DocumentKind kind,
        TaxRegime regime,
        IReadOnlyCollection<string> tokensInTemplate,
        Func<string, bool> hasData);
}
