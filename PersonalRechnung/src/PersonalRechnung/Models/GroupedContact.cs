using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Models;

/// <summary>
/// Stellt ein Element in der gruppierten Kontaktliste dar.
/// Kann entweder eine Überschrift (Buchstabe) oder ein echter Kontakt sein.
/// </summary>
public class GroupedContact
{
    /// <summary>
    /// Gibt an, ob dieses Element eine Überschrift ist.
    /// </summary>
    public bool IsHeader { get; set; }
    
    /// <summary>
    /// Text der Überschrift (z.B. "A", "B", "C").
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// Der Kontakt selbst (null wenn es eine Überschrift ist).
    /// </summary>
    public Kontakt? Contact { get; set; }
}
