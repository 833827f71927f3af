// Local stand-in for the tax service's .NET client (Avalara.AvaTax.RestClient), computing in-process.
// Turns a CreateTransactionModel into a TransactionModel using the rates in TaxTables.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Avalara.AvaTax.RestClient
{
    internal static class TaxCalculator
    {
        internal static bool IsRecorded(DocumentType type)
        {
            return type == DocumentType.SalesInvoice || type == DocumentType.ReturnInvoice;
        }

        static decimal R(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }

        static bool Has(string s) { return !string.IsNullOrWhiteSpace(s); }

        static bool HasLocation(AddressLocationInfo a)
        {
            return a != null && (Has(a.region) || Has(a.postalCode) || Has(a.city));
        }

        /// <summary>Ship-to of the line, then of the document; else ship-from of the line, then of the document.</summary>
        internal static AddressLocationInfo TaxAddress(AddressesModel line, AddressesModel doc)
        {
            var candidates = new[] { line == null ? null : line.shipTo, doc == null ? null : doc.shipTo,
                                     line == null ? null : line.shipFrom, doc == null ? null : doc.shipFrom };
            return candidates.FirstOrDefault(HasLocation);
        }

        /// <summary>
        /// Computes the whole transaction locally from the fixed rate table, whereas the real
        /// client sends the request to the tax service and returns its calculation; here the tax
        /// date is only copied onto the result and never selects a rate.
        /// </summary>
        internal static TransactionModel Compute(CreateTransactionModel m, string code, DocumentType type, string companyCode)
        {
            List<LineItemModel> lines = m.lines ?? new List<LineItemModel>();
            DateTime date = m.date == default(DateTime) ? DateTime.Today : m.date;
            DateTime taxDate = m.taxOverride != null && m.taxOverride.type == TaxOverrideType.TaxDate && m.taxOverride.taxDate.HasValue
                ? m.taxOverride.taxDate.Value : date;

            // Document discount, shared over the discounted lines in proportion to their amounts.
            decimal[] shares = new decimal[lines.Count];
            decimal discount = Math.Abs(m.discount ?? 0);
            var discounted = Enumerable.Range(0, lines.Count).Where(i => lines[i].discounted == true && (lines[i].amount ?? 0) != 0).ToList();
            decimal discountBase = discounted.Sum(i => Math.Abs(lines[i].amount ?? 0));
            if (discount != 0 && discountBase != 0)
            {
                decimal left = Math.Min(discount, discountBase);
                for (int k = 0; k < discounted.Count; k++)
                {
                    int i = discounted[k];
                    decimal abs = Math.Abs(lines[i].amount.Value);
                    decimal share = k == discounted.Count - 1 ? left : Math.Min(left, R(discount * abs / discountBase));
                    share = Math.Min(share, abs);
                    shares[i] = Math.Sign(lines[i].amount.Value) * share;
                    left -= share;
                }
            }

            var result = new TransactionModel
            {
                code = code,
                companyCode = companyCode,
                date = date,
                taxDate = taxDate,
                type = type,
                status = IsRecorded(type) ? (m.commit == true ? DocumentStatus.Committed : DocumentStatus.Saved) : DocumentStatus.Temporary,
                customerCode = m.customerCode,
                customerUsageType = Has(m.customerUsageType) ? m.customerUsageType : m.entityUseCode,
                exemptNo = m.exemptionNo,
                purchaseOrderNo = m.purchaseOrderNo,
                referenceCode = m.referenceCode,
                salespersonCode = m.salespersonCode,
                reportingLocationCode = m.reportingLocationCode,
                locked = false,
                version = 1,
                adjustmentReason = AdjustmentReason.NotAdjusted,
                modifiedDate = DateTime.UtcNow,
                lines = new List<TransactionLineModel>(),
                addresses = m.addresses,
                summary = new List<TransactionSummary>(),
                invoiceMessages = null
            };

            for (int i = 0; i < lines.Count; i++)
                result.lines.Add(ComputeLine(m, lines[i], i, shares[i], taxDate));

            result.totalAmount = result.lines.Sum(l => l.lineAmount ?? 0);
            result.totalDiscount = result.lines.Sum(l => l.discountAmount ?? 0);
            result.totalTaxable = result.lines.Sum(l => l.taxableAmount ?? 0);
            result.totalExempt = result.lines.Sum(l => l.exemptAmount ?? 0);
            result.totalTax = result.lines.Sum(l => l.tax ?? 0);
            result.totalTaxCalculated = result.totalTax;

            foreach (var g in result.lines.SelectMany(l => l.details).GroupBy(d => new { d.jurisdictionType, d.jurisName, d.region }))
            {
                // Country is fixed to US on every summary and detail row, whereas the real service
                // reports each jurisdiction's own country; here JurisdictionsFor rejects non-US
                // addresses before any row is built.
                result.summary.Add(new TransactionSummary
                {
                    country = "US",
                    region = g.Key.region,
                    jurisType = g.Key.jurisdictionType,
                    jurisName = g.Key.jurisName,
                    taxName = g.First().taxName,
                    rate = g.Max(d => d.rate ?? 0),
                    taxable = g.Sum(d => d.taxableAmount ?? 0),
                    exemption = g.Sum(d => d.exemptAmount ?? 0),
                    tax = g.Sum(d => d.tax ?? 0),
                    taxCalculated = g.Sum(d => d.taxCalculated ?? 0)
                });
            }
            return result;
        }

        static TransactionLineModel ComputeLine(CreateTransactionModel m, LineItemModel line, int index, decimal discountShare, DateTime taxDate)
        {
            string number = Has(line.number) ? line.number : (index + 1).ToString();
            decimal amount = line.amount ?? 0;
            List<Jurisdiction> juris = TaxTables.JurisdictionsFor(TaxAddress(line.addresses, m.addresses), number);

            // A line value (even empty) overrides the document's; any non-empty exemption or usage code exempts.
            string exemption = line.exemptionCode ?? m.exemptionNo;
            string usage = line.customerUsageType ?? (Has(m.customerUsageType) ? m.customerUsageType : m.entityUseCode);
            bool exempt = Has(exemption) || Has(usage)
                || string.Equals((line.taxCode ?? "").Trim(), "NT", StringComparison.OrdinalIgnoreCase);
            decimal rateSum = exempt ? 0 : juris.Sum(j => j.Rate);
            bool included = line.taxIncluded == true && !exempt;

            decimal lineAmount = included ? R(amount / (1 + rateSum)) : amount;
            decimal discountAmount = included ? R(discountShare / (1 + rateSum)) : discountShare;
            decimal basis = lineAmount - discountAmount;
            decimal includedTax = included ? (amount - discountShare) - basis : 0;

            var tl = new TransactionLineModel
            {
                lineNumber = number,
                itemCode = line.itemCode,
                description = line.description,
                ref1 = line.ref1,
                ref2 = line.ref2,
                taxCode = Has(line.taxCode) ? line.taxCode : "P0000000",
                vatCode = "",
                customerUsageType = usage,
                quantity = line.quantity,
                lineAmount = lineAmount,
                discountAmount = discountAmount,
                taxableAmount = exempt ? 0 : basis,
                exemptAmount = exempt ? basis : 0,
                taxIncluded = line.taxIncluded,
                taxDate = taxDate,
                details = new List<TransactionLineDetailModel>()
            };

            decimal taxTotal = 0;
            for (int k = 0; k < juris.Count; k++)
            {
                Jurisdiction j = juris[k];
                decimal tax = exempt ? 0 : R(basis * j.Rate);
                // With tax included, the last jurisdiction takes the rounding remainder of the backed-out tax.
                if (included && k == juris.Count - 1) tax = includedTax - taxTotal;
                taxTotal += tax;
                tl.details.Add(new TransactionLineDetailModel
                {
                    country = "US",
                    region = j.Region,
                    jurisdictionType = j.Type,
                    jurisName = j.Name,
                    taxName = j.Region + " " + j.Type.ToString().ToUpperInvariant() + " TAX",
                    rate = exempt ? 0 : j.Rate,
                    taxableAmount = exempt ? 0 : basis,
                    exemptAmount = exempt ? basis : 0,
                    tax = tax,
                    taxCalculated = tax
                });
            }
            tl.tax = taxTotal;
            tl.taxCalculated = taxTotal;
            return tl;
        }
    }
}
