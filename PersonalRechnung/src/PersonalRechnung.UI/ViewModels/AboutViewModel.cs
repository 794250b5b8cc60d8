/*
 * Backs the About screen, which shows the product name, version numbers from the version service,
 * the current edition from the feature-state service and license details from the optional license
 * service. The constructor subscribes to feature changes, loads the versions and starts Init,
 * which reads the license status asynchronously. ApplyStatus is the one place that turns a
 * LicenseStatus into IsLicensed and the display strings. The activate and remove commands call it,
 * then RefreshEdition and NotifyStateChanged. The IsLicensed and IsActivating setters re-evaluate
 * both commands' CanExecute so the buttons follow the state.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Localization;
using PersonalRechnung.Services;
using System;
using PersonalRechnung.Services.Features;


namespace PersonalRechnung.ViewModels
{
	public partial class AboutViewModel : ViewModelBase
	{
		[ObservableProperty] public partial string AppName { get; set; } = string.Empty;

		private readonly IAppFeatureStateService _features;
		private readonly ILicenseService? _licenseService;
		private readonly IAppVersionService _appVersionService;

		private bool _isPro;
		private bool _isLicensed;
		private bool _isActivating;
		private string _activationMessage = null!;

		// Steuern die sichtbaren UPgrade-Bausteine je nach Edition
		public bool IsPro
		{
			get => _isPro;
			private set
			{
				// SetProperty returns true only on an actual change, and only then is IsBasis
				// raised; IsBasis has no backing field, so the view would otherwise never see it
				// flip.
				if (SetProperty(ref _isPro, value))
					OnPropertyChanged(nameof(IsBasis));
			}
		}
		public bool IsBasis => !IsPro;
		[RelayCommand] private void OpenWebsite()
		{
			if (string.IsNullOrWhiteSpace(WebsiteUrl)) return;
			try
			{
				// UseShellExecute lets the operating system open the URL with its default handler
				// instead of treating it as an executable path.
				Process.Start(new ProcessStartInfo
				{
					FileName = WebsiteUrl,
					UseShellExecute = true
				});
			}
			catch (Exception ex)
			{
				// Failures are not rethrown; they reuse the activation message area under the
				// license section.
				ActivationMessage = AppText.Format("About_Error_WebsiteNichtGeoeffnet", ex.Message);
			}
		}
		// Vom Benutzer eingegebener Lizenzschlüssel
		[ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
		public partial string LicenseKeyInput { get; set; } = string.Empty;

		/// <summary>
		/// With no license service, Init takes the branch that applies an invalid status, so this
		/// instance always shows the unlicensed state.
		/// </summary>
		public AboutViewModel()
			: this(new AppFeatureStateService(null, null), null, new AppVersionService())
		{
		}

		public AboutViewModel(
			IAppFeatureStateService features,
			ILicenseService? licenseService,
			IAppVersionService appVersionService)
		{
			_features = features;
			_licenseService = licenseService;
			_appVersionService = appVersionService;

			// Edition changes raised elsewhere refresh EditionName, EditionDescription and IsPro
			// here.
			_features.Changed += OnFeatureStateChanged;

			AppName = AboutInfo.ProductName;
			LoadVersionInfo();
			// Init returns at its first await, so the constructor finishes while the defaults ("–"
			// and the no-active-license text) are still shown; its exceptions are caught inside.
			Init();
		}

		private async void Init()
		{
			if (_licenseService is not null)
			{
				try
				{
					var status = await _licenseService.GetStatusAsync();
					ApplyStatus(status);
				}
				catch (Exception ex)
				{
					// Only the status text changes here; IsLicensed and the detail fields keep
					// their current values, and RefreshEdition below still runs.
					LicenseStatusText = AppText.Format("About_Error_StatusNichtLesbar", ex.Message);
				}
			}
			else
			{
				// A synthetic invalid status sends the no-service case through the same unlicensed
				// path, so its message becomes the status text.
				ApplyStatus(LicenseStatus.Invalid("Keine Lizenzdatei gefunden."));
			}

			RefreshEdition();
		}

		// --------- Versionsanzeige ---------
		private string _appVersion = "–";
/// <summary>
/// The version texts stay "–" only until LoadVersionInfo runs in the constructor.
/// </summary>
public string AppVersion
{
    get => _appVersion;
    private set => SetProperty(ref _appVersion, value);
}

private string _assemblyVersion = "–";
public string AssemblyVersion
{
    get => _assemblyVersion;
    private set => SetProperty(ref _assemblyVersion, value);
}

private string _fileVersion = "–";
public string FileVersion
{
    get => _fileVersion;
    private set => SetProperty(ref _fileVersion, value);
}

		private void LoadVersionInfo()
		{
			AppVersionInfo info = _appVersionService.GetVersionInfo();
			AppVersion       = info.AppVersion;
			AssemblyVersion  = info.AssemblyVersion;
			FileVersion      = info.FileVersion;
		}

		// --------- Edition ---------
		private string _editionName        = "Pro";
private string _editionDescription = string.Empty;

public string EditionName
{
    get => _editionName;
    private set => SetProperty(ref _editionName, value);
}

public string EditionDescription
{
    get => _editionDescription;
    private set => SetProperty(ref _editionDescription, value);
}

		private void RefreshEdition()
		{
			// The edition comes from the feature-state service, not from the license document; for
			// example, Pro gives IsPro true and IsBasis false.
			var kind = _features.Edition;
			IsPro             = kind == AppEdition.Pro;
			EditionName        = AppEditionInfo.DisplayName(kind);
			EditionDescription = AppEditionInfo.Description(kind);
		}

		private void OnFeatureStateChanged(object? sender, EventArgs e) => RefreshEdition();

		// --------- Lizenz-Anzeige ---------
		private string _licenseStatusText = AppText.Get("About_Status_KeineAktiveLizenz");
		private string _licenseeText       = "–";
		private string _validToText        = "–";
		private string _licensedEditionText = "–";
		private string _featuresText       = "–";

public bool IsLicensed
{
    get => _isLicensed;
    private set
    {
        // Dependents without their own field are raised here, and both commands are re-checked
        // because their CanExecute reads IsLicensed.
        if (SetProperty(ref _isLicensed, value))
        {
            OnPropertyChanged(nameof(IsNotLicensed));
            OnPropertyChanged(nameof(LicenseBadgeClass));
            ActivateCommand.NotifyCanExecuteChanged();
            RemoveLicenseCommand.NotifyCanExecuteChanged();
        }
    }
}

public string LicenseBadgeClass
{
    get { return IsLicensed ? "licensed" : "unlicensed"; }
}

public bool IsNotLicensed => !IsLicensed;

public string LicenseStatusText
{
    get => _licenseStatusText;
    private set => SetProperty(ref _licenseStatusText, value);
}

public string LicenseeText
{
    get => _licenseeText;
    private set => SetProperty(ref _licenseeText, value);
}

public string ValidToText
{
    get => _validToText;
    private set => SetProperty(ref _validToText, value);
}

public string LicensedEditionText
{
    get => _licensedEditionText;
    private set => SetProperty(ref _licensedEditionText, value);
}

public string FeaturesText
{
    get => _featuresText;
    private set => SetProperty(ref _featuresText, value);
}

		private void ApplyStatus(LicenseStatus status)
		{
			// A valid status without a document still counts as unlicensed.
			if (status.IsValid && status.Document is not null)
			{
				var doc = status.Document;
				IsLicensed          = true;
				LicenseStatusText   = AppText.Get("About_Status_VollversionAktiv");
				LicenseeText        = string.IsNullOrWhiteSpace(doc.LicensedUser.DisplayName)
				? "–"
				: doc.LicensedUser.DisplayName;
				// Converted to local time before formatting as day.month.year, so a time late on a
				// UTC day can show the next day's date in zones east of UTC.
				ValidToText         = doc.ValidToUtc.ToLocalTime().ToString("dd.MM.yyyy");
				LicensedEditionText = string.IsNullOrWhiteSpace(doc.Edition) ? "–" : doc.Edition;
				// The property pattern treats both null and an empty list as "–"; otherwise
				// features such as A and B show as "A, B".
				FeaturesText        = doc.Features is { Count: > 0 } ? string.Join(", ", doc.Features) : "–";
			}
			else
			{
				IsLicensed          = false;
				// The service's message is preferred, and a blank message falls back to the
				// localized no-active-license text.
				LicenseStatusText   = string.IsNullOrWhiteSpace(status.Message)
				? AppText.Get("About_Status_KeineAktiveLizenz")
				: status.Message;
				LicenseeText         = "–";
				ValidToText          = "–";
				LicensedEditionText  = "–";
				FeaturesText         = "–";
			}

			// The IsLicensed setter does not raise LicenseDetailsVisible, so it is raised here
			// after every status, even when IsLicensed did not change.
			OnPropertyChanged(nameof(LicenseDetailsVisible));
		}

		public bool LicenseDetailsVisible => IsLicensed;

		// Website-Link

public string WebsiteUrl => Branding.WebsiteUrl;
public bool WebsiteVisible => !string.IsNullOrWhiteSpace(WebsiteUrl);

public string ProduktMitWebsite
{
    get
    {
        // Yields the product name alone when the URL is blank, otherwise the name, a middle dot
        // and the URL.
        return string.IsNullOrWhiteSpace(WebsiteUrl)
            ? ProductName
            : ProductName + " · " + WebsiteUrl;
    }
}

		// --------- Lizenz aktivieren ---------
		public bool IsActivating
{
    get => _isActivating;
    private set
    {
        if (SetProperty(ref _isActivating, value))
        {
            ActivateCommand.NotifyCanExecuteChanged();
            RemoveLicenseCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(ActivationVisible));
        }
    }
}

		/// <summary>
		/// While an operation runs, the activation area stays visible even if the license has just
		/// become valid, so progress and result remain on screen.
		/// </summary>
		public bool ActivationVisible => IsActivating || !IsLicensed;

		public string ActivationMessage
{
    get => _activationMessage;
    set
    {
        if (SetProperty(ref _activationMessage, value))
            OnPropertyChanged(nameof(HasActivationMessage));
    }
}

/// <summary>
/// Null, empty and whitespace all count as no message, so the commands hide the area by assigning
/// null.
/// </summary>
public bool HasActivationMessage => !string.IsNullOrWhiteSpace(ActivationMessage);

public string ProductName => AboutInfo.ProductName;

/// <summary>
/// These six values are empty literals, so every Display property below shows "–" and
/// HasImpressumData is false.
/// </summary>
public string LegalProviderName   => "";
public string LegalProviderStreet => "";
public string LegalProviderCity   => "";
public string LegalProviderEmail  => "";
public string LegalProviderPhone  => "";
public string LegalProviderVatId  => "";

public string CopyrightYear
{
    // Read from the local clock on each access.
    get { return DateTime.Now.Year.ToString(); }
}

// Platzhalter "–", wenn ein Wert fehlt, damit sichtbar ist, dass er ergänzt werden muss
private static string OrDash(string value)
{
    return string.IsNullOrWhiteSpace(value) ? "–" : value;
}

public string LegalProviderNameDisplay   { get { return OrDash(LegalProviderName); } }
public string LegalProviderStreetDisplay { get { return OrDash(LegalProviderStreet); } }
public string LegalProviderCityDisplay   { get { return OrDash(LegalProviderCity); } }
public string LegalProviderEmailDisplay  { get { return OrDash(LegalProviderEmail); } }
public string LegalProviderPhoneDisplay  { get { return OrDash(LegalProviderPhone); } }
public string LegalProviderVatIdDisplay  { get { return OrDash(LegalProviderVatId); } }

// Pflichtangaben vollständig hinterlegt (Name, Strasse, Ort)?
public bool HasImpressumData
{
    get
    {
        // Email, phone and VAT ID are not required for this check.
        return !string.IsNullOrWhiteSpace(LegalProviderName)
            && !string.IsNullOrWhiteSpace(LegalProviderStreet)
            && !string.IsNullOrWhiteSpace(LegalProviderCity);
    }
}

// Kehrwert von HasImpressumData
public bool HasNoImpressumData => !HasImpressumData;

		/// <summary>
		/// The LicenseKeyInput attribute re-runs this check on each edit, so Activate enables once
		/// a non-blank key is typed while unlicensed and idle.
		/// </summary>
		private bool CanActivate() => !IsActivating && !IsLicensed && !string.IsNullOrWhiteSpace(LicenseKeyInput);

		[RelayCommand(CanExecute = nameof(CanActivate))]
		private async Task ActivateAsync()
		{
			// CanActivate does not check for a service, so without one the command can run and
			// silently does nothing.
			if (_licenseService is null) return;
			try
			{
				IsActivating     = true;
				// Clearing the old message first keeps the previous result from showing during the
				// import.
				ActivationMessage = null!;
				// Trim drops whitespace around a pasted key.
				var status = await _licenseService.ImportAsync(LicenseKeyInput.Trim());
				ApplyStatus(status);
				RefreshEdition();
				// RefreshEdition runs before the service is told, so this view already shows the
				// new edition when the service notifies its listeners.
				_features.NotifyStateChanged();
				if (status.IsValid)
					ActivationMessage = AppText.Get("About_Status_Freigeschaltet");
				else
					ActivationMessage = string.IsNullOrWhiteSpace(status.Message)
						? AppText.Get("About_Error_SchluesselUngueltig")
						: status.Message;
			}
			catch (Exception ex)
			{
				// When the import throws, ApplyStatus is never reached and the previous license
				// display stays as it was.
				ActivationMessage = AppText.Format("About_Error_FreischaltenFehlgeschlagen", ex.Message);
			}
			finally
			{
				// Runs on success, failure and exception, and re-enables both commands through the
				// setter.
				IsActivating = false;
			}
		}

		private bool CanRemoveLicense() => IsLicensed && !IsActivating;

		[RelayCommand(CanExecute = nameof(CanRemoveLicense))]
		private async Task RemoveLicenseAsync()
		{
			if (_licenseService is null) return;
			try
			{
				var confirmed = await MeldungDialog.BestaetigenAsync(
				    AppText.Get("About_RemoveLicense_Title"),
				    AppText.Get("About_RemoveLicense_ConfirmText"),
				    null, null);
				// Cancelling returns before IsActivating is set, so the finally block's reset is
				// then a no-op.
				if (!confirmed) return;

				IsActivating      = true;
				ActivationMessage  = null!;
				// The returned status is applied like an import result, so the display shows
				// whatever state the service reports after removal.
				var status = await _licenseService.RemoveAsync();
				ApplyStatus(status);
				RefreshEdition();
				_features.NotifyStateChanged();
				// The done message is shown whatever the returned status says; only an exception
				// shows the failure text.
				ActivationMessage  = AppText.Get("About_RemoveLicense_Done");
			}
			catch (Exception ex)
			{
				ActivationMessage  = AppText.Format("About_RemoveLicense_Failed", ex.Message);
			}
			finally
			{
				IsActivating = false;
			}
		}
	}
}
