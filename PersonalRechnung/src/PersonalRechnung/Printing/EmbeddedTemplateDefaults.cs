using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace PersonalRechnung.Printing;

/// <summary>
/// Die mitgelieferten Werksvorlagen (eingebettet unter <c>Werksvorlagen/</c>, Dateinamen nach
/// <see cref="TemplateFileName"/>). Beim Start werden fehlende Dateien in den Vorlagenordner
/// (<c>&lt;Ordner&gt;/&lt;Typ-Unterordner&gt;/&lt;Datei&gt;</c>) kopiert und im Manifest vermerkt.
/// </summary>
public sealed class EmbeddedTemplateDefaults
{
    /// <summary>
    /// Resource names are this prefix plus the file name. DefaultFileNames strips the prefix and
    /// LoadBytes adds it back.
    /// </summary>
    private const string RessourcenPraefix = "PersonalRechnung.Printing.Werksvorlagen.";

    private static readonly Assembly Paket = typeof(EmbeddedTemplateDefaults).Assembly;

    private readonly string? _overrideRoot;
    private readonly Func<string> _templateRootProvider;

    /// <param name="overrideRoot">Fester Zielordner; <c>null</c> = der aktuelle Vorlagenordner.</param>
    /// <param name="templateRootProvider">Liefert den aktuellen Vorlagenordner.</param>
    public EmbeddedTemplateDefaults(string? overrideRoot, Func<string> templateRootProvider)
    {
        _overrideRoot = overrideRoot;
        _templateRootProvider = templateRootProvider;
    }

    /// <summary>Dateinamen der mitgelieferten Vorlagen.</summary>
    public IEnumerable<string> DefaultFileNames =>
        Paket.GetManifestResourceNames()
            .Where(n => n.StartsWith(RessourcenPraefix, StringComparison.Ordinal))
            .Select(n => n[RessourcenPraefix.Length..])
            .Where(n => TemplateFileName.TryParse(n, out _))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Inhalt einer mitgelieferten Vorlage; <c>null</c>, wenn es sie nicht gibt.</summary>
    public byte[]? LoadBytes(string fileName)
    {
        // Only the file-name part is used, so a full path and a bare name resolve to the same
        // resource.
        using var stream = Paket.GetManifestResourceStream(RessourcenPraefix + Path.GetFileName(fileName));
        if (stream is null)
            return null;

        using var puffer = new MemoryStream();
        stream.CopyTo(puffer);
        return puffer.ToArray();
    }

    /// <summary>Kopiert die mitgelieferten Vorlagen, die im Vorlagenordner fehlen.</summary>
    public async Task SeedIfMissingAsync()
    {
        // A fixed override wins. Otherwise the provider is asked once for each seeding run.
        var wurzel = _overrideRoot ?? _templateRootProvider();
        Directory.CreateDirectory(wurzel);

        var kopiert = new List<string>();
        foreach (var name in DefaultFileNames)
        {
            // This parses again to get the kind for the subfolder. DefaultFileNames has already
            // dropped names that don't parse.
            if (!TemplateFileName.TryParse(name, out var teile) || teile is null)
                continue;

            var ziel = Path.Combine(wurzel, TemplateFileName.OrdnerFür(teile.Kind), name);
            // Files that already exist are never overwritten, including ones the user has edited.
            if (File.Exists(ziel))
                continue;

            var inhalt = LoadBytes(name);
            if (inhalt is null)
                continue;

            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            await File.WriteAllBytesAsync(ziel, inhalt).ConfigureAwait(false);
            kopiert.Add(name);
        }

        // The manifest is written only when something was copied, and it lists only the files
        // copied in this run.
        if (kopiert.Count > 0)
            await TemplateManifest.RecordSeededAsync(wurzel, kopiert).ConfigureAwait(false);
    }
}
