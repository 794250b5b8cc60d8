// Stand-in for s2industries.ZUGFeRD, not served here: invoice model and CII writer for what PersonalRechnung sets.
using System.Globalization;
using System.Text;
using System.Xml;

namespace s2industries.ZUGFeRD;

/// <summary>Postal party (seller or buyer).</summary>
internal sealed record Party(string Name, string Postcode, string City, string Street, CountryCodes? Country);

/// <summary>Tax registration of the seller (BT-31 with VA, BT-32 with FC).</summary>
internal sealed record TaxRegistration(string No, TaxRegistrationSchemeID SchemeID);

/// <summary>Payment terms (BT-20) with due date (BT-9).</summary>
internal sealed record PaymentTerms(string Description, DateTime? DueDate);

/// <summary>Credit transfer account (BG-17).</summary>
internal sealed record BankAccount(string Iban, string Bic, string? ID, string? Bankleitzahl, string? BankName, string? Name);

/// <summary>Allowance on a line (BG-27).</summary>
internal sealed record TradeAllowance(CurrencyCodes Currency, decimal? BasisAmount, decimal ActualAmount, string Reason);

/// <summary>VAT breakdown (BG-23).</summary>
internal sealed record Tax(decimal BasisAmount, decimal Percent, decimal TaxAmount, TaxTypes TypeCode, TaxCategoryCodes? CategoryCode,
    decimal? AllowanceChargeBasisAmount, string? ExemptionReasonCode, string? ExemptionReason);

/// <summary>Options for <see cref="InvoiceDescriptor.Save"/>.</summary>
public sealed class InvoiceFormatOptions
{
    /// <summary>Write the XML indented (default) or on one line.</summary>
    public bool Indent { get; set; } = true;
}

/// <summary>Invoice line (BG-25).</summary>
public sealed class TradeLineItem
{
    internal string LineID { get; init; } = "";
    internal string Name { get; init; } = "";
    internal string? Description { get; init; }
    internal decimal NetUnitPrice { get; init; }
    internal decimal? GrossUnitPrice { get; init; }
    internal decimal? UnitQuantity { get; init; }
    internal QuantityCodes UnitCode { get; init; }
    internal decimal BilledQuantity { get; init; }
    internal decimal? LineTotalAmount { get; init; }
    internal TaxTypes TaxType { get; init; }
    internal TaxCategoryCodes? TaxCategoryCode { get; init; }
    internal decimal TaxPercent { get; init; }
    internal List<TradeAllowance> SpecifiedTradeAllowances { get; } = [];

    /// <summary>Adds an allowance on this line.</summary>
    public void AddSpecifiedTradeAllowance(CurrencyCodes currency, decimal? basisAmount, decimal actualAmount, string reason)
        => SpecifiedTradeAllowances.Add(new TradeAllowance(currency, basisAmount, actualAmount, reason));

    /// <summary>Given line total, else net price × quantity ÷ price base quantity − allowances.</summary>
    internal decimal EffectiveLineTotal()
    {
        if (LineTotalAmount is decimal given) return given;
        decimal basis = UnitQuantity is > 0m ? UnitQuantity.Value : 1m;
        return NetUnitPrice * BilledQuantity / basis - SpecifiedTradeAllowances.Sum(a => a.ActualAmount);
    }
}

/// <summary>An invoice, written as UN/CEFACT CII (ZUGFeRD 2.3 / Factur-X).</summary>
public sealed class InvoiceDescriptor
{
    internal string InvoiceNo { get; set; } = "";
    internal DateTime InvoiceDate { get; set; }
    internal CurrencyCodes Currency { get; set; }
    /// <summary>Remittance information (BT-83).</summary>
    internal string? PaymentReference { get; set; }
    /// <summary>Document name; kept but not written (no such field in Basic or EN16931).</summary>
    public string? Name { get; set; }
    public InvoiceType Type { get; set; } = InvoiceType.Invoice;
    internal Party? Seller { get; private set; }
    internal Party? Buyer { get; private set; }
    internal List<TaxRegistration> SellerTaxRegistration { get; } = [];
    internal List<PaymentTerms> TradePaymentTerms { get; } = [];
    internal PaymentMeansTypeCodes? PaymentMeansTypeCode { get; private set; }
    internal string? PaymentMeansInformation { get; private set; }
    internal List<BankAccount> CreditorBankAccounts { get; } = [];
    internal List<TradeLineItem> TradeLineItems { get; } = [];
    internal List<Tax> Taxes { get; } = [];
    internal decimal? LineTotalAmount { get; private set; }
    internal decimal? ChargeTotalAmount { get; private set; }
    internal decimal? AllowanceTotalAmount { get; private set; }
    internal decimal? TaxBasisAmount { get; private set; }
    internal decimal? TaxTotalAmount { get; private set; }
    internal decimal? GrandTotalAmount { get; private set; }
    internal decimal? TotalPrepaidAmount { get; private set; }
    internal decimal? DuePayableAmount { get; private set; }

    public static InvoiceDescriptor CreateInvoice(string invoiceNo, DateTime invoiceDate, CurrencyCodes currency, string? invoiceNoAsReference = null)
        => new()
        {
            InvoiceNo = invoiceNo,
            InvoiceDate = invoiceDate,
            Currency = currency,
            PaymentReference = string.IsNullOrWhiteSpace(invoiceNoAsReference) ? null : invoiceNoAsReference,
        };

    public void SetSeller(string name, string postcode, string city, string street, CountryCodes? country)
        => Seller = new Party(name, postcode, city, street, country);

    public void SetBuyer(string name, string postcode, string city, string street, CountryCodes? country)
        => Buyer = new Party(name, postcode, city, street, country);

    public void AddSellerTaxRegistration(string no, TaxRegistrationSchemeID schemeID)
        => SellerTaxRegistration.Add(new TaxRegistration(no, schemeID));

    public void AddTradePaymentTerms(string description, DateTime? dueDate = null)
        => TradePaymentTerms.Add(new PaymentTerms(description, dueDate));

    public void SetPaymentMeans(PaymentMeansTypeCodes paymentCode, string? information = null)
    {
        PaymentMeansTypeCode = paymentCode;
        PaymentMeansInformation = information;
    }

    public void AddCreditorFinancialAccount(string iban, string bic, string? id = null, string? bankleitzahl = null,
        string? bankName = null, string? name = null)
        => CreditorBankAccounts.Add(new BankAccount(iban, bic, id, bankleitzahl, bankName, name));

    public TradeLineItem AddTradeLineItem(string lineID, string name, decimal netUnitPrice, QuantityCodes unitCode,
        string? description = null, decimal? unitQuantity = null, decimal? grossUnitPrice = null, decimal billedQuantity = 0m,
        decimal? lineTotalAmount = null, TaxTypes taxType = TaxTypes.VAT, TaxCategoryCodes? categoryCode = null, decimal taxPercent = 0m)
    {
        var item = new TradeLineItem
        {
            LineID = lineID, Name = name, Description = description, NetUnitPrice = netUnitPrice, UnitCode = unitCode,
            UnitQuantity = unitQuantity, GrossUnitPrice = grossUnitPrice, BilledQuantity = billedQuantity,
            LineTotalAmount = lineTotalAmount, TaxType = taxType, TaxCategoryCode = categoryCode, TaxPercent = taxPercent,
        };
        TradeLineItems.Add(item);
        return item;
    }

    public void AddApplicableTradeTax(decimal basisAmount, decimal percent, decimal taxAmount, TaxTypes typeCode,
        TaxCategoryCodes? categoryCode = null, decimal? allowanceChargeBasisAmount = null, string? exemptionReasonCode = null,
        string? exemptionReason = null)
        => Taxes.Add(new Tax(basisAmount, percent, taxAmount, typeCode, categoryCode, allowanceChargeBasisAmount,
            exemptionReasonCode, exemptionReason));

    public void SetTotals(decimal? lineTotalAmount = null, decimal? chargeTotalAmount = null, decimal? allowanceTotalAmount = null,
        decimal? taxBasisAmount = null, decimal? taxTotalAmount = null, decimal? grandTotalAmount = null,
        decimal? totalPrepaidAmount = null, decimal? duePayableAmount = null)
    {
        LineTotalAmount = lineTotalAmount;
        ChargeTotalAmount = chargeTotalAmount;
        AllowanceTotalAmount = allowanceTotalAmount;
        TaxBasisAmount = taxBasisAmount;
        TaxTotalAmount = taxTotalAmount;
        GrandTotalAmount = grandTotalAmount;
        TotalPrepaidAmount = totalPrepaidAmount;
        DuePayableAmount = duePayableAmount;
    }

    /// <summary>Writes the invoice as CII XML (UTF-8) to <paramref name="stream"/>; the stream is left open.</summary>
    public void Save(Stream stream, ZUGFeRDVersion version, Profile profile, ZUGFeRDFormats format, InvoiceFormatOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // In this stub only ZUGFeRD 2.3 in CII syntax is written, and any other version or format
        // throws NotSupportedException, whereas the s2industries.ZUGFeRD library also writes other
        // versions and UBL.
        if (version != ZUGFeRDVersion.Version23 || format != ZUGFeRDFormats.CII)
            throw new NotSupportedException($"Only ZUGFeRD 2.3 CII is written, not {version} {format}.");
        new CiiWriter(this, profile).Write(stream, options ?? new InvoiceFormatOptions());
    }

    /// <summary>
    /// CII (D16B, as restricted by Factur-X 1.0 / ZUGFeRD 2.3) in schema element order. Optional fields
    /// that the Basic profile does not carry (item description, payment means text)
    /// are written only for Comfort (EN16931); the document name and the bank name are kept but not written.
    /// </summary>
    private sealed class CiiWriter(InvoiceDescriptor d, Profile profile)
    {
        private const string Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        private const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        private const string Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
        private const string Qdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";
        private XmlWriter w = null!;
        private bool Full => profile == Profile.Comfort;

        public void Write(Stream stream, InvoiceFormatOptions options)
        {
            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = options.Indent,
                CloseOutput = false,
            };
            using (w = XmlWriter.Create(stream, settings))
            {
                w.WriteStartDocument();
                w.WriteStartElement("rsm", "CrossIndustryInvoice", Rsm);
                w.WriteAttributeString("xmlns", "qdt", null, Qdt);
                w.WriteAttributeString("xmlns", "ram", null, Ram);
                w.WriteAttributeString("xmlns", "udt", null, Udt);

                w.WriteStartElement("rsm", "ExchangedDocumentContext", Rsm);
                Start("GuidelineSpecifiedDocumentContextParameter");
                // Only Basic gets its own guideline ID here, and every other profile (Minimum,
                // Extended, XRechnung among them) is written with the plain EN16931 ID, whereas
                // the library writes a distinct ID for each profile.
                Text("ID", profile switch
                {
                    Profile.Basic => "urn:cen.eu:en16931:2017#compliant#urn:factur-x.eu:1p0:basic",
                    _ => "urn:cen.eu:en16931:2017",
                });
                End();
                w.WriteEndElement();

                w.WriteStartElement("rsm", "ExchangedDocument", Rsm);
                Text("ID", d.InvoiceNo);
                Text("TypeCode", ((int)d.Type).ToString(CultureInfo.InvariantCulture));
                Date("IssueDateTime", d.InvoiceDate);
                w.WriteEndElement();

                w.WriteStartElement("rsm", "SupplyChainTradeTransaction", Rsm);
                foreach (TradeLineItem item in d.TradeLineItems) LineItem(item);
                HeaderAgreement();
                Start("ApplicableHeaderTradeDelivery");
                End();
                HeaderSettlement();
                w.WriteEndElement();

                w.WriteEndElement();
                w.WriteEndDocument();
            }
        }

        private void LineItem(TradeLineItem item)
        {
            Start("IncludedSupplyChainTradeLineItem");

            Start("AssociatedDocumentLineDocument");
            Text("LineID", item.LineID);
            End();

            Start("SpecifiedTradeProduct");
            Text("Name", item.Name);
            if (Full) Text("Description", item.Description);
            End();

            Start("SpecifiedLineTradeAgreement");
            if (item.GrossUnitPrice is decimal gross)
            {
                Start("GrossPriceProductTradePrice");
                Text("ChargeAmount", Price(gross));
                End();
            }
            Start("NetPriceProductTradePrice");
            Text("ChargeAmount", Price(item.NetUnitPrice));
            if (item.UnitQuantity is decimal basisQuantity)
                Quantity("BasisQuantity", basisQuantity, item.UnitCode);
            End();
            End();

            Start("SpecifiedLineTradeDelivery");
            Quantity("BilledQuantity", item.BilledQuantity, item.UnitCode);
            End();

            Start("SpecifiedLineTradeSettlement");
            Start("ApplicableTradeTax");
            Text("TypeCode", item.TaxType.ToString());
            Text("CategoryCode", item.TaxCategoryCode?.ToString());
            if (item.TaxCategoryCode != TaxCategoryCodes.O) Text("RateApplicablePercent", Percent(item.TaxPercent));
            End();
            foreach (TradeAllowance a in item.SpecifiedTradeAllowances)
            {
                Start("SpecifiedTradeAllowanceCharge");
                Start("ChargeIndicator");
                w.WriteElementString("udt", "Indicator", Udt, "false");
                End();
                if (a.BasisAmount is decimal basis) Text("BasisAmount", Amount(basis));
                Text("ActualAmount", Amount(a.ActualAmount));
                Text("Reason", a.Reason);
                End();
            }
            Start("SpecifiedTradeSettlementLineMonetarySummation");
            Text("LineTotalAmount", Amount(item.EffectiveLineTotal()));
            End();
            End();

            End();
        }

        private void HeaderAgreement()
        {
            Start("ApplicableHeaderTradeAgreement");
            WriteParty("SellerTradeParty", d.Seller, d.SellerTaxRegistration);
            WriteParty("BuyerTradeParty", d.Buyer, []);
            End();
        }

        private void WriteParty(string element, Party? party, List<TaxRegistration> registrations)
        {
            Start(element);
            if (party is not null)
            {
                Text("Name", party.Name);
                Start("PostalTradeAddress");
                Text("PostcodeCode", party.Postcode);
                Text("LineOne", party.Street);
                Text("CityName", party.City);
                Text("CountryID", party.Country?.ToString());
                End();
            }
            foreach (TaxRegistration reg in registrations.Where(r => !string.IsNullOrWhiteSpace(r.No)))
            {
                Start("SpecifiedTaxRegistration");
                w.WriteStartElement("ram", "ID", Ram);
                w.WriteAttributeString("schemeID", reg.SchemeID.ToString());
                w.WriteString(reg.No.Trim());
                w.WriteEndElement();
                End();
            }
            End();
        }

        private void HeaderSettlement()
        {
            Start("ApplicableHeaderTradeSettlement");
            Text("PaymentReference", d.PaymentReference);
            Text("InvoiceCurrencyCode", d.Currency.ToString());

            if (d.PaymentMeansTypeCode is PaymentMeansTypeCodes code)
            {
                // One payment means per account (BG-16 repeats with BG-17); one without account otherwise.
                IEnumerable<BankAccount?> accounts = d.CreditorBankAccounts.Count > 0 ? d.CreditorBankAccounts : [null];
                foreach (BankAccount? account in accounts)
                {
                    Start("SpecifiedTradeSettlementPaymentMeans");
                    Text("TypeCode", ((int)code).ToString(CultureInfo.InvariantCulture));
                    if (Full) Text("Information", d.PaymentMeansInformation);
                    if (account is not null)
                    {
                        if (!string.IsNullOrWhiteSpace(account.Iban) || !string.IsNullOrWhiteSpace(account.ID))
                        {
                            Start("PayeePartyCreditorFinancialAccount");
                            Text("IBANID", account.Iban);
                            Text("AccountName", account.Name);
                            Text("ProprietaryID", account.ID);
                            End();
                        }
                        if (!string.IsNullOrWhiteSpace(account.Bic))
                        {
                            Start("PayeeSpecifiedCreditorFinancialInstitution");
                            Text("BICID", account.Bic);
                            End();
                        }
                    }
                    End();
                }
            }

            foreach (Tax tax in d.Taxes)
            {
                Start("ApplicableTradeTax");
                Text("CalculatedAmount", Amount(tax.TaxAmount));
                Text("TypeCode", tax.TypeCode.ToString());
                Text("ExemptionReason", tax.ExemptionReason);
                Text("BasisAmount", Amount(tax.BasisAmount));
                if (tax.AllowanceChargeBasisAmount is decimal acBasis) Text("AllowanceChargeBasisAmount", Amount(acBasis));
                Text("CategoryCode", tax.CategoryCode?.ToString());
                Text("ExemptionReasonCode", tax.ExemptionReasonCode);
                if (tax.CategoryCode != TaxCategoryCodes.O) Text("RateApplicablePercent", Percent(tax.Percent));
                End();
            }

            foreach (PaymentTerms terms in d.TradePaymentTerms)
            {
                Start("SpecifiedTradePaymentTerms");
                Text("Description", terms.Description);
                if (terms.DueDate is DateTime due) Date("DueDateDateTime", due);
                End();
            }

            Start("SpecifiedTradeSettlementHeaderMonetarySummation");
            Text("LineTotalAmount", Amount(d.LineTotalAmount ?? d.TradeLineItems.Sum(i => i.EffectiveLineTotal())));
            Text("ChargeTotalAmount", Amount(d.ChargeTotalAmount));
            Text("AllowanceTotalAmount", Amount(d.AllowanceTotalAmount));
            Text("TaxBasisTotalAmount", Amount(d.TaxBasisAmount));
            if (d.TaxTotalAmount is decimal taxTotal)
            {
                w.WriteStartElement("ram", "TaxTotalAmount", Ram);
                w.WriteAttributeString("currencyID", d.Currency.ToString());
                w.WriteString(Amount(taxTotal));
                w.WriteEndElement();
            }
            Text("GrandTotalAmount", Amount(d.GrandTotalAmount));
            Text("TotalPrepaidAmount", Amount(d.TotalPrepaidAmount));
            Text("DuePayableAmount", Amount(d.DuePayableAmount));
            End();

            End();
        }

        private void Start(string name) => w.WriteStartElement("ram", name, Ram);
        private void End() => w.WriteEndElement();

        // Empty or missing values are left out, as CII has no empty mandatory leaves.
        private void Text(string name, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            w.WriteElementString("ram", name, Ram, value.Trim());
        }

        private void Date(string name, DateTime date)
        {
            Start(name);
            w.WriteStartElement("udt", "DateTimeString", Udt);
            w.WriteAttributeString("format", "102");
            w.WriteString(date.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            w.WriteEndElement();
            End();
        }

        private void Quantity(string name, decimal quantity, QuantityCodes unit)
        {
            w.WriteStartElement("ram", name, Ram);
            w.WriteAttributeString("unitCode", unit.ToString());
            w.WriteString(quantity.ToString("0.0000", CultureInfo.InvariantCulture));
            w.WriteEndElement();
        }

        private static string? Amount(decimal? value)
            => value is decimal v ? Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture) : null;

        private static string Price(decimal value)
            => Math.Round(value, 4, MidpointRounding.AwayFromZero).ToString("0.00##", CultureInfo.InvariantCulture);

        private static string Percent(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
