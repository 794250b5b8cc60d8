/*
 * Caches the license status that comes from a store and a validator behind one SemaphoreSlim, so
 * the loading, importing and removal steps never overlap. GetStatusAsync loads once and then
 * returns the cached status. ImportAsync validates new text before saving it. RemoveAsync drops
 * the stored license and marks the cache as unloaded, so the next GetStatusAsync reads the store
 * again.
 */
using PersonalRechnung.Core.Licensing;

namespace PersonalRechnung.Services.Licensing;

public sealed class LicenseService : ILicenseService
{
    private readonly ILicenseStore _store;
    private readonly ILicenseValidator _validator;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _isLoaded;

    /// <summary>
    /// Starts as an invalid placeholder, so synchronous readers see an invalid status until a load
    /// or an import has run.
    /// </summary>
    public LicenseStatus CurrentStatus { get; private set; } = LicenseStatus.Invalid("Lizenzstatus nicht geladen.");

    public LicenseService(ILicenseStore store, ILicenseValidator validator)
    {
        _store = store;
        _validator = validator;
    }

    public async Task<LicenseStatus> GetStatusAsync(CancellationToken ct = default)
    {
        if (_isLoaded)
            return CurrentStatus;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after the semaphore is taken, because another caller may have finished
            // loading while this one waited.
            if (_isLoaded)
                return CurrentStatus;

            var raw = await _store.LoadRawAsync(ct).ConfigureAwait(false);
            CurrentStatus = string.IsNullOrWhiteSpace(raw)
                ? LicenseStatus.Invalid("Keine Lizenzdatei gefunden.")
                : _validator.Validate(raw, DateTimeOffset.UtcNow);
            _isLoaded = true;
            return CurrentStatus;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LicenseStatus> ImportAsync(string rawLicense, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var validated = _validator.Validate(rawLicense, DateTimeOffset.UtcNow);
            // A rejected license leaves the store untouched. It still becomes the current status
            // and is marked as loaded, so readers see its error message.
            if (!validated.IsValid)
            {
                CurrentStatus = validated;
                _isLoaded = true;
                return CurrentStatus;
            }

            var existing = await _store.LoadRawAsync(ct).ConfigureAwait(false);
            // Text that equals the stored license apart from surrounding whitespace is not written
            // again.
            if (!string.IsNullOrWhiteSpace(existing)
                && string.Equals(existing.Trim(), rawLicense.Trim(), StringComparison.Ordinal))
            {
                CurrentStatus = validated;
                _isLoaded = true;
                return CurrentStatus;
            }

            await _store.SaveAsync(rawLicense, ct).ConfigureAwait(false);
            CurrentStatus = validated;
            _isLoaded = true;
            return CurrentStatus;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LicenseStatus> RemoveAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _store.RemoveAsync(ct).ConfigureAwait(false);
            CurrentStatus = LicenseStatus.Invalid("Keine Lizenzdatei gefunden.");
            _isLoaded = false;
            return CurrentStatus;
        }
        finally
        {
            _gate.Release();
        }
    }
}
