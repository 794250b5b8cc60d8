using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.ViewModels
{
    public partial class SteuersatzEintragEditViewModel : ViewModelBase
    {
        [ObservableProperty] private bool isDirty = false;
        [ObservableProperty] private bool isBusy = false;
        [ObservableProperty] private string? errorMessage;
        [ObservableProperty, NotNull] private SteuersatzEintrag steuersatzEintrag = new();

        /// <summary>
        /// Whitespace-only messages count as no error.
        /// </summary>
        public bool HasErrors => !string.IsNullOrWhiteSpace(ErrorMessage);
        public string EditorTitle => IsNew ? "Steuersatz hinzufügen" : "Steuersatz bearbeiten";

        /// <summary>
        /// Indicates whether a new entry is being created
        /// </summary>
        public bool IsNew { get; }

        /// <summary>
        /// View Model for creating and editing a TaxRate
        /// </summary>
        /// <param name="steuersatzEintrag">Default is null. Pass object to edit</param>
        /// <param name="closeAction">Will be called when the dialog is closed</param>
        public SteuersatzEintragEditViewModel(SteuersatzEintrag? steuersatzEintrag = null, Action<bool, SteuersatzEintrag>? closeAction = null)
        {
            _closeAction = closeAction;

            if (steuersatzEintrag is not null)
            {
                // A copy is edited so the passed entry stays untouched while the dialog is open.
                // Only these four fields are copied; any other properties start at their defaults.
                SteuersatzEintrag = new SteuersatzEintrag()
                {
                    Kategorie = steuersatzEintrag.Kategorie,
                    Prozentsatz = steuersatzEintrag.Prozentsatz,
                    GueltigAb = steuersatzEintrag.GueltigAb,
                    GueltigBis = steuersatzEintrag.GueltigBis,
                };
                IsNew = false;
            }
            else
            {
                SteuersatzEintrag = new SteuersatzEintrag();
                IsNew = true;
            }

            // Set after the entry is assigned so the dialog always opens unmodified, new or not.
            IsDirty = false;
            // IsNew is get-only and raises no change event, so the title is announced once here.
            OnPropertyChanged(nameof(EditorTitle));
        }

        #region Events & Callbacks
        /// <summary>
        /// Method to call when the dialog is closed. Passes if the
        /// dialog should show the tax rate entry in the table, or discard
        /// the changes.
        /// </summary>
        private readonly Action<bool, SteuersatzEintrag>? _closeAction;

        #endregion

    }
}
