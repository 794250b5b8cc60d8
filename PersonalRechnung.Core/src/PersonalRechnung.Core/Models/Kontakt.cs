/*
 * Holds one contact person's name, gender, contact details and role as observable, validatable
 * properties, optionally tied to a Kunde or to EigeneDaten by both id and object reference.
 * Anzeigename builds a display string from name and role. Uebernehme copies only the personal
 * fields, and Kopie combines it with the ids to make a copy without the linked objects.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace PersonalRechnung.Core.Models
{
    public sealed partial class Kontakt : ObservableValidator
    {
        /// <summary>
        /// Each new instance gets a fresh time-ordered version 7 Guid; Kopie then replaces it with
        /// the source's id.
        /// </summary>
        [ObservableProperty]
        private Guid id = Guid.CreateVersion7();

        [ObservableProperty]
        private string vorname = string.Empty;

        [ObservableProperty]
        private string nachname = string.Empty;

        [ObservableProperty]
        private Gender gender;

        [ObservableProperty]
        [EmailAddress]
        private string email = string.Empty;

        [ObservableProperty]
        private string telefon = string.Empty;

        [ObservableProperty]
        private string handy = string.Empty;

        [ObservableProperty]
        private string rolle = string.Empty;

        [ObservableProperty]
        private Guid? kundeId;

        [ObservableProperty]
        private Kunde? kunde;

        [ObservableProperty]
        private Guid? eigeneDatenId;

        [ObservableProperty]
        private EigeneDaten? eigeneDaten;

        public string Anzeigename
        {
            get
            {
                // Trim drops the stray space when one part is empty, e.g. "" and "Meier" give
                // "Meier".
                var name = $"{Vorname} {Nachname}".Trim();

                // A blank role yields just the name; otherwise e.g. "Anna Meier (Buchhaltung)".
                return string.IsNullOrWhiteSpace(Rolle) ? name : $"{name} ({Rolle})";
            }
        }

        /// <summary>
        /// Id, KundeId, EigeneDatenId and the linked objects of this instance are left unchanged.
        /// </summary>
        public void Uebernehme(Kontakt quelle)
        {
            Vorname = quelle.Vorname;
            Nachname = quelle.Nachname;
            Gender = quelle.Gender;
            Email = quelle.Email;
            Telefon = quelle.Telefon;
            Handy = quelle.Handy;
            Rolle = quelle.Rolle;
        }

        public Kontakt Kopie()
        {
            var result = new Kontakt();
            result.Uebernehme(this);
            result.Id = Id;
            result.KundeId = KundeId;
            result.EigeneDatenId = EigeneDatenId;
            // Kunde and EigeneDaten stay null in the copy; only their ids are carried over.
            return result;
        }
    }
}
