using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.Core.Models
{
    /// <summary>
    /// Eine Buchung auf einem <see cref="Konto"/>.
    /// Die verknüpften Rechnungen liegen über <see cref="ZahlungsZuordnung"/>en,
    /// nicht hier: eine Buchung kann mehrere Rechnungen bedienen.
    /// </summary>
    public sealed partial class Zahlung : ObservableObject
    {
        /// <summary>
        /// Version 7 GUIDs begin with a timestamp, so new ids sort roughly by creation time.
        /// </summary>
        [ObservableProperty]
        private Guid id = Guid.CreateVersion7();

        [ObservableProperty]
        private Money betrag;

        /// <summary>
        /// Date only, without a time part.
        /// </summary>
        [ObservableProperty]
        private System.DateOnly datum;

        [ObservableProperty]
        private Zahlungsart zahlungsart;

        /// <summary>
        /// No initializer, so the sender stays null until set.
        /// </summary>
        [ObservableProperty]
        private string absender;

        [ObservableProperty]
        private string? referenz;

        [ObservableProperty]
        private string? notiz;

        [ObservableProperty]
        private string? rechnungsnummer;

        /// <summary>
        /// Das Konto der Buchung.
        /// </summary>
        [ObservableProperty]
        private Guid? kontoId;

        /// <summary>
        /// Navigation-Eigenschaft zu <see cref="KontoId"/>.
        /// </summary>
        [ObservableProperty]
        private Konto? konto;

        /// <summary>
        /// Die Zuordnungen dieser Buchung zu Rechnungen bzw. Nebenforderungsposten.
        /// </summary>
        public List<ZahlungsZuordnung> Zuordnungen { get; set; } = [];
    }

    /// <summary>
    /// Zuordnung einer Zahlung zu einer Rechnung bzw. deren Nebenforderungsposten.
    /// </summary>
    public sealed class ZahlungsZuordnung
    {
        /// <summary>
        /// Time-ordered id, generated like the Zahlung id.
        /// </summary>
        public Guid Id { get; set; } = Guid.CreateVersion7();
        public Guid ZahlungId { get; set; }
        /// <summary>
        /// The navigations in this class have no initializer and stay null until assigned or
        /// loaded.
        /// </summary>
        public Zahlung Zahlung { get; set; }
        public Guid RechnungId { get; set; }
        public Rechnung Rechnung { get; set; }

        /// <summary>
        /// Gesetzt = Zuordnung zu einem Nebenforderungsposten der Mahnung; null = Rechnung.
        /// </summary>
        public Guid? MahnungId { get; set; }
        public MahnNebenforderungArt? MahnPostenArt { get; set; }
        public Mahnung Mahnung { get; set; }
        /// <summary>
        /// Share of the payment assigned to this target. One payment can spread its amount over
        /// several assignments.
        /// </summary>
        public Money Betrag { get; set; }
    }
}
