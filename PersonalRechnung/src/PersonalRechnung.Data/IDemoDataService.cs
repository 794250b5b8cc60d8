/*
 * Declares asynchronous seeding of demo data, all at once, as a marketing set, or as parts chosen
 * by four flags.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PersonalRechnung.Data;

public interface IDemoDataService
{
    Task SeedAsync(CancellationToken ct = default);

    Task SeedMarketingAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns a read-only list of strings for the parts seeded.
    /// </summary>
    Task<IReadOnlyList<string>> SeedTeilAsync(bool konten, bool kunden, bool artikel, bool rechnungen, CancellationToken ct = default);
}
