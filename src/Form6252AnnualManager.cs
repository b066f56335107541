/*
 * Plain data types describe an installment-sale project, the saved files that wrap it, and the
 * figures worked out for one tax year. SaleProject owns three lists: payment records, ordinary
 * income by year and related-party dispositions. ProjectFile wraps a single project, and
 * PortfolioFile holds several projects plus the index of the active one. AnnualResult gathers one
 * year's amounts, flags, a fixed array of line values, and lists of errors and warnings. The
 * constructors of the record types fill their string and list members, so new instances start with
 * empty values instead of null there.
 */
using System;
using System.Collections.Generic;

namespace WelnoRio.Form6252
{
    public class PaymentRecord
    {
        public string date { get; set; }
        public decimal principal { get; set; }
        public decimal interest { get; set; }
        public string description { get; set; }
        public string source { get; set; }
        public string status { get; set; }
        public string receivedDate { get; set; }
        public string type { get; set; }
        /// <summary>
        /// A new payment starts as a regular, manually entered, planned entry, with both date
        /// strings empty rather than null.
        /// </summary>
        public PaymentRecord() { date = ""; receivedDate = ""; type = "regular"; description = ""; source = "manual"; status = "planned"; }

        /// <summary>
        /// Returns receivedDate when it has any non-whitespace text and otherwise falls back to the
        /// scheduled date, so receivedDate " " with date "D" gives "D". p is dereferenced without a
        /// check, so it must not be null.
        /// </summary>
        public static string EffectiveReceiptDate(PaymentRecord p)
        {
            if (!string.IsNullOrWhiteSpace(p.receivedDate)) return p.receivedDate;
            return p.date;
        }
    }

    public class OrdinaryIncomeEntry
    {
        public int year { get; set; }
        public decimal amount { get; set; }
    }

    public class RelatedPartyDisposition
    {
        public int year { get; set; }
        public bool secondDisposition { get; set; }
        public string disposalDate { get; set; }
        public decimal cumulativeAmountRealized { get; set; }
        public string exceptionCode { get; set; }
        public string explanation { get; set; }
        public decimal line36Ordinary { get; set; }
        public RelatedPartyDisposition() { disposalDate = ""; exceptionCode = ""; explanation = ""; }
    }

    public class SaleProject
    {
        public string seller { get; set; }
        public string taxpayerId { get; set; }
        public string property { get; set; }
        public string propertyCode { get; set; }
        public string acquired { get; set; }
        public string sold { get; set; }
        public decimal salePrice { get; set; }
        public decimal assumedDebt { get; set; }
        public decimal basis { get; set; }
        public decimal depreciation { get; set; }
        public decimal expenses { get; set; }
        public decimal recapture { get; set; }
        public decimal exclusion { get; set; }
        public bool relatedParty { get; set; }
        public string relatedPartyName { get; set; }
        public string relatedPartyAddress { get; set; }
        public string relatedPartyTin { get; set; }
        public bool relatedDepreciableReviewed { get; set; }
        public List<RelatedPartyDisposition> relatedDispositions { get; set; }
        public bool priceKnown { get; set; }
        public bool complexSale { get; set; }
        public bool revisedSellingPrice { get; set; }
        public bool pledgedInstallmentNote { get; set; }
        public bool noteSoldOrDisposed { get; set; }
        public bool repossessedProperty { get; set; }
        public decimal downPayment { get; set; }
        public decimal noteApr { get; set; }
        public int termMonths { get; set; }
        public int selectedTaxYear { get; set; }
        public string firstDue { get; set; }
        public decimal line25Ordinary { get; set; }
        public List<OrdinaryIncomeEntry> ordinaryIncomeByYear { get; set; }
        public List<PaymentRecord> payments { get; set; }

        public SaleProject()
        {
            // New projects start with property code "4", a known price and fixed acquisition, sale
            // and first-due date strings.
            seller = ""; taxpayerId = ""; property = ""; propertyCode = "4"; acquired = "2020-01-01"; sold = "2026-01-15"; firstDue = "2026-02-15";
            // The term is 60 months, and noteApr holds 7 as a plain number.
            priceKnown = true; termMonths = 60; noteApr = 7m; payments = new List<PaymentRecord>();
            ordinaryIncomeByYear = new List<OrdinaryIncomeEntry>(); relatedPartyName = ""; relatedPartyAddress = ""; relatedPartyTin = "";
            relatedDispositions = new List<RelatedPartyDisposition>();
        }
    }

    /// <summary>
    /// savedAt is stamped at construction in round-trip "o" format using UTC. state is left null
    /// until the caller assigns a project.
    /// </summary>
    public class ProjectFile { public string product { get; set; } public string version { get; set; } public string savedAt { get; set; } public SaleProject state { get; set; } public ProjectFile() { product = "POI-6252"; version = "6.0-legacy-import"; savedAt = DateTime.UtcNow.ToString("o"); } }
    /// <summary>
    /// activeIndex defaults to 0 while sales starts empty, so the index points at nothing until a
    /// sale is added.
    /// </summary>
    public class PortfolioFile { public string product { get; set; } public string version { get; set; } public string savedAt { get; set; } public int activeIndex { get; set; } public List<SaleProject> sales { get; set; } public PortfolioFile() { product = "POI-6252-PORTFOLIO"; version = "6.0"; savedAt = DateTime.UtcNow.ToString("o"); sales = new List<SaleProject>(); } }

    public class AnnualResult
    {
        public int Year; public decimal Ratio; public decimal PrincipalReceived; public decimal InterestReceived; public decimal PrincipalPlanned; public decimal InterestPlanned; public decimal PriorPrincipal; public decimal RemainingPrincipal;
        public bool PartIIIRequired; public bool PartIIISecondDisposition; public bool PartIIICalculated; public bool PartIIIException; public string PartIIIExceptionCode = ""; public bool PartIIIFinalPayment; public decimal PriorRelatedDeemed;
        /// <summary>
        /// Lines has 38 slots, indexed 0 through 37. Valid depends only on Errors, so warnings
        /// never make a result invalid.
        /// </summary>
        public decimal[] Lines = new decimal[38]; public List<string> Errors = new List<string>(); public List<string> Warnings = new List<string>(); public bool Valid { get { return Errors.Count == 0; } }
    }

}
