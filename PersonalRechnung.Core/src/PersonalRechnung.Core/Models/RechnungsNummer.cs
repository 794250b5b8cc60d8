/*
 * Plain data holder pairing an identifier with an invoice number and its status.
 */
using System;

namespace PersonalRechnung.Core.Models
{
    public sealed class RechnungsNummer
    {
        public Guid Id { get; set; }
        public int Nummer { get; set; }
        public RechnungsNummerStatus Status { get; set; }
    }
}
