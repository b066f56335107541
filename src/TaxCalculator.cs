/*
 * Computes an installment-sale worksheet for one tax year and builds or rebuilds the
 * seller-financed payment ledger that the worksheet reads. Calculate validates the SaleProject and
 * derives gross profit, contract price and the gross-profit ratio. It then walks the payment
 * ledger to split principal and interest into received-this-year, received-earlier and planned
 * buckets, and fills Part III for related-party second dispositions, calling itself for earlier
 * years to carry deemed receipts forward. GenerateSchedule produces the initial amortized ledger
 * from the sale terms, and ReforecastFuture re-amortizes only the still-planned rows after actual
 * receipts. Calculate collects problems as error and warning strings on the AnnualResult, while
 * the two ledger builders throw on bad input.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WelnoRio.Form6252
{
    /// <summary>
    /// Holds no fields. Among the methods that take a SaleProject, only FindRelatedDisposition
    /// (with create set) and SetLine25 write to it; Calculate, ReforecastFuture and
    /// GenerateSchedule read it and return new results.
    /// </summary>
    public static class TaxCalculator
    {
        /// <summary>Returns the Part III data row for a tax year, optionally creating one.</summary>
        public static RelatedPartyDisposition FindRelatedDisposition(SaleProject p, int year, bool create)
        {
            // A null project yields null even when create is true, so callers asking to create
            // must still handle a null return.
            if (p == null) return null;
            // The list is allocated only when a row is about to be added, so read-only lookups
            // never change the project.
            if (p.relatedDispositions == null)
            {
                if (!create) return null;
                p.relatedDispositions = new List<RelatedPartyDisposition>();
            }
            // Returns the first row whose year matches; later rows with the same year are never
            // reached here, which is why Calculate reports repeated years as errors.
            foreach (var d in p.relatedDispositions)
                if (d != null && d.year == year) return d;
            if (!create) return null;
            // The new row starts with only its year set; every other Part III field keeps its type
            // default until the caller fills it.
            var row = new RelatedPartyDisposition { year = year };
            p.relatedDispositions.Add(row);
            return row;
        }

        private static string ExceptionCode(RelatedPartyDisposition e)
        {
            return e == null ? "" : (e.exceptionCode ?? "").Trim().ToLowerInvariant();
        }

        public static decimal Line25ForYear(SaleProject p, int year)
        {
            // A missing project or list reads as zero ordinary income, the same as a year that has
            // no entry.
            if (p == null || p.ordinaryIncomeByYear == null) return 0;
            // The first entry for the year wins, and null entries are skipped.
            foreach (var e in p.ordinaryIncomeByYear)
                if (e != null && e.year == year) return e.amount;
            return 0;
        }

        public static void SetLine25(SaleProject p, int year, decimal amount)
        {
            // Updates the first entry with a matching year in place, otherwise appends one, so
            // repeated calls for one year keep a single entry.
            if (p.ordinaryIncomeByYear == null) p.ordinaryIncomeByYear = new List<OrdinaryIncomeEntry>();
            foreach (var e in p.ordinaryIncomeByYear)
                if (e.year == year) { e.amount = amount; return; }
            p.ordinaryIncomeByYear.Add(new OrdinaryIncomeEntry { year = year, amount = amount });
        }

        public static decimal Round(decimal n)
        {
            // Rounds to cents with midpoints away from zero, so 2.345 becomes 2.35 instead of the
            // 2.34 that banker's rounding would give; every derived form line goes through this.
            return Math.Round(n, 2, MidpointRounding.AwayFromZero);
        }

        public static string Money(decimal n)
        {
            // The culture is fixed to en-US so the dollar sign and separators do not depend on the
            // machine's regional settings.
            return n.ToString("C2", CultureInfo.GetCultureInfo("en-US"));
        }

        public static DateTime Date(string text)
        {
            // Accepts only the exact yyyy-MM-dd layout and throws on anything else, which is why
            // callers wrap it in try/catch to turn bad dates into messages.
            return DateTime.ParseExact(
                text,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None);
        }

        public static SaleProject Sample()
        {
            // With these figures the seller-financed balance is 350000 − 50000 = 300000, amortized
            // over 60 monthly rows by GenerateSchedule.
            var p = new SaleProject
            {
                seller = "Sample Taxpayer",
                property = "Seller-financed investment property (sample)",
                acquired = "2018-04-12",
                sold = "2026-01-15",
                salePrice = 350000m,
                basis = 200000m,
                expenses = 15000m,
                downPayment = 50000m,
                firstDue = "2026-02-15",
                noteApr = 7m,
                termMonths = 60
            };
            // The schedule is generated from the project's own fields, so they must all be set
            // before this call.
            p.payments = GenerateSchedule(p);
            return p;
        }

        public static AnnualResult Calculate(SaleProject p, int year)
        {
            // The result is returned early only when no project is loaded or the sale date does
            // not parse; other problems are appended to Errors while the computation continues, so
            // one run can report many issues at once.
            var result = new AnnualResult();
            result.Year = year;
            if (p == null)
            {
                result.Errors.Add("No sale project is loaded.");
                return result;
            }

            int saleYear;
            try
            {
                saleYear = Date(p.sold).Year;
            }
            catch
            {
                result.Errors.Add("Sale date is invalid.");
                return result;
            }

            if (year < 2023 || year > 2026)
                result.Errors.Add("This purchased edition supports tax years 2023 through 2026 only; "
                    + "2027 requires a newer edition.");
            if (saleYear > 2026)
                result.Errors.Add("This edition cannot calculate installment sales occurring after 2026.");
            // Valid years run from the sale year through 40 years after it. This matches the
            // schedule's 480-month term limit, whose last payment falls in the 40th year after
            // the sale when the note starts after the sale month.
            if (year < saleYear || year > saleYear + 40)
                result.Errors.Add("Choose a tax year from the sale year through 40 years afterward.");

            // Only the first negative value adds a message; the break keeps the error from
            // repeating once per field.
            decimal[] money = { p.salePrice, p.assumedDebt, p.basis, p.depreciation,
                                p.expenses, p.recapture, p.exclusion, p.downPayment };
            foreach (var value in money)
                if (value < 0) { result.Errors.Add("Money fields cannot be negative."); break; }

            if (p.salePrice <= 0)
                result.Errors.Add("Enter a selling price greater than zero.");
            if (p.assumedDebt > p.salePrice)
                result.Errors.Add("Buyer-assumed debt cannot exceed selling price.");
            if (p.depreciation > p.basis)
                result.Errors.Add("Depreciation exceeds basis.");
            // Part III inputs are validated only for related-party sales, and a repeated year is
            // reported once for each extra row after the first.
            if (p.relatedParty)
            {
                if (p.relatedDispositions != null)
                {
                    var seenYears = new HashSet<int>();
                    foreach (var disposition in p.relatedDispositions)
                    {
                        if (disposition == null) continue;
                        // HashSet.Add returns false when the year was already seen, which flags
                        // the second and later rows for that year.
                        if (!seenYears.Add(disposition.year))
                            result.Errors.Add("Only one consolidated Part III record per tax year is supported; "
                                + "combine or review repeated disposals.");
                        if (disposition.cumulativeAmountRealized < 0 || disposition.line36Ordinary < 0)
                            result.Errors.Add("Part III amount fields cannot be negative.");
                    }
                }
                if (String.IsNullOrWhiteSpace(p.relatedPartyName))
                    result.Errors.Add("Part III line 27: related-party name is required.");
                if (String.IsNullOrWhiteSpace(p.relatedPartyAddress))
                    result.Errors.Add("Part III line 27: related-party address is required.");
                if (String.IsNullOrWhiteSpace(p.relatedPartyTin))
                    result.Errors.Add("Part III line 27: identifying number is required.");
                // Depreciable related-party property is a hard error until the reviewed flag is
                // set, after which it becomes a warning.
                if (p.depreciation > 0 && !p.relatedDepreciableReviewed)
                    result.Errors.Add("Related-party sale of depreciable property: section 453(g) eligibility requires "
                        + "professional review and confirmation before Form 6252 export.");
                if (p.depreciation > 0 && p.relatedDepreciableReviewed)
                    result.Warnings.Add("Related-party depreciable property: the preparer affirmed section 453(g) "
                        + "eligibility; retain professional substantiation.");
            }
            if (!p.priceKnown)
                result.Errors.Add("Contingent selling prices are not supported.");
            if (p.complexSale)
                result.Errors.Add("Special transaction flagged on Sale Details: professional review is required before generating Form 6252.");
            if (p.revisedSellingPrice)
                result.Errors.Add("Reduced/adjusted selling price: future-year gross-profit percentages require recomputation; not supported by this edition.");
            if (p.pledgedInstallmentNote)
                result.Errors.Add("Pledged installment note: section 453A(d) deemed-payment computation is not supported; review outside this program.");
            if (p.noteSoldOrDisposed)
                result.Errors.Add("Installment obligation sold, transferred, or cancelled: section 453B accounting is not supported.");
            if (p.repossessedProperty)
                result.Errors.Add("Repossession of installment-sale property: special basis and gain computations are not supported.");
            if (p.propertyCode == "1")
                result.Errors.Add("Dealer timeshare / residential-lot transactions are not supported.");
            if (p.propertyCode == "3")
                result.Warnings.Add("Farm-property rules may differ from standard installment sales.");

            if (p.recapture > 0)
                result.Warnings.Add("Form 4797 recapture must be determined separately and included in the year of sale.");
            if (p.exclusion > 0)
                result.Warnings.Add("Main-home exclusion eligibility must be verified under IRS Pub. 523.");
            if (p.assumedDebt > 0)
                result.Warnings.Add("Confirm buyer-assumed debt and any other deemed-payment adjustments.");
            if (year != 2026)
                result.Warnings.Add("Historical-year worksheet uses the 2026 calculation engine; "
                    + "verify the year's IRS form rules separately. PDF export for this year is not included.");
            if (p.salePrice > 150000m)
                result.Warnings.Add("Consider the pledged-obligation rule and possible section 453A interest for large balances.");

            // Form values are stored by form line number; this method fills slots 5–26 and, for
            // Part III, 30–37.
            decimal[] lines = result.Lines;
            lines[5] = p.salePrice;
            lines[6] = p.assumedDebt;
            lines[7] = Round(lines[5] - lines[6]);
            lines[8] = p.basis;
            lines[9] = p.depreciation;
            lines[10] = Round(lines[8] - lines[9]);
            lines[11] = p.expenses;
            lines[12] = p.recapture;
            lines[13] = Round(lines[10] + lines[11] + lines[12]);
            lines[14] = Round(lines[5] - lines[13]);
            lines[15] = p.exclusion;
            lines[16] = Round(lines[14] - lines[15]);
            lines[17] = Math.Max(0m, Round(lines[6] - lines[13]));
            // The contract price adds that excess back to the cash-and-note price, so the excess
            // becomes part of the denominator of the gross-profit ratio.
            lines[18] = Round(lines[7] + lines[17]);

            if (lines[14] <= 0)
                result.Errors.Add("Line 14 is zero or below: Form 6252 is not appropriate for a loss/no-gain sale.");
            if (lines[16] < 0)
                result.Errors.Add("Line 16 gross profit cannot be negative.");
            if (p.exclusion > lines[14])
                result.Errors.Add("Home-sale exclusion exceeds gain.");
            if (lines[18] <= 0)
                result.Errors.Add("Contract price (line 18) must be positive.");
            // The ratio is left at its default when the contract price is not positive, which
            // avoids dividing by zero. With the sample it is 135000 / 350000 ≈ 0.3857.
            if (lines[18] > 0)
                result.Ratio = lines[16] / lines[18];
            if (result.Ratio > 1m)
                result.Errors.Add("Gross-profit percentage exceeds 100%; check all inputs.");
            if (result.Ratio < 0)
                result.Errors.Add("Gross-profit percentage is negative.");

            lines[19] = result.Ratio;
            lines[20] = (year == saleYear) ? lines[17] : 0m;

            // This parse cannot throw here, because the same string already parsed successfully
            // when the sale year was read.
            DateTime saleDate = Date(p.sold);
            // Sums principal from every valid row, whether planned or received, and is checked
            // against the contract price after the loop.
            decimal receivedPrincipal = 0;
            // Sums principal from received rows only, for the second contract-price check.
            decimal countedPrincipal = 0;
            bool assumedEveryActualReceiptDateIsSchedule = false;
            bool latePaymentChangesInterestProvenanceUnknown = false;
            bool receivedOnPlannedFinalPayoff = false;
            // Sums received principal except closing rows, and is compared with the
            // seller-financed balance when a Payoff row is received.
            decimal principalWithoutClosingOrPayoff = 0;
            // Fingerprints are compared case-insensitively, so two rows that differ only in
            // description case count as duplicates.
            var ledgerEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (p.payments != null)
            {
                foreach (PaymentRecord record in p.payments)
                {
                    if (record == null) continue;
                    DateTime due;
                    // A row with an unparseable scheduled date is reported and skipped entirely,
                    // so it adds to none of the totals.
                    try { due = Date(record.date); }
                    catch
                    {
                        result.Errors.Add("Payment '" + (record.description ?? "")
                            + "': scheduled date must be YYYY-MM-DD.");
                        continue;
                    }
                    // These checks form one else-if chain, so a row reports at most one of them. A
                    // row that fails any of them is left out of all totals, and the status test is
                    // case-sensitive.
                    if (due < saleDate)
                        result.Errors.Add("Payment '" + (record.description ?? "")
                            + "': scheduled date precedes sale (" + record.date + ").");
                    else if (record.principal < 0 || record.interest < 0)
                        result.Errors.Add("Negative payment amount is not allowed: " + record.date);
                    else if (record.status != "received" && record.status != "planned")
                        result.Errors.Add("Payment status must explicitly be planned or received: " + record.date);
                    else
                    {
                        bool plannedPayment = String.Equals(
                            record.status,
                            "planned",
                            StringComparison.OrdinalIgnoreCase);
                        if (!plannedPayment)
                        {
                            // For received rows, the receipt date returned here, not the scheduled
                            // date, decides which tax year the money belongs to.
                            string receivedDate = PaymentRecord.EffectiveReceiptDate(record);
                            // A received row with no receivedDate sets the provenance warning,
                            // except the closing down-payment row, which is recognized by
                            // description.
                            if (String.IsNullOrWhiteSpace(record.receivedDate)
                                && !String.Equals(record.description, "Closing down payment",
                                    StringComparison.OrdinalIgnoreCase))
                                assumedEveryActualReceiptDateIsSchedule = true;
                            // The variable that held the scheduled date now holds the receipt
                            // date, so the checks below apply to the actual receipt.
                            try { due = Date(receivedDate); }
                            catch
                            {
                                result.Errors.Add("Payment '" + (record.description ?? "")
                                    + "': actual receipt date must be YYYY-MM-DD.");
                                continue;
                            }
                            if (due < saleDate)
                                result.Errors.Add("Payment '" + (record.description ?? "")
                                    + "': actual receipt date precedes sale.");
                            if (due.Date > DateTime.Today)
                                result.Errors.Add("Payment '" + (record.description ?? "")
                                    + "': receipt date is in the future (" + receivedDate + ").");
                            // Only rows carrying interest raise the late-payment warning, because
                            // the interest amount is the figure that may no longer match the note
                            // terms.
                            if (due.Date != Date(record.date).Date && record.interest > 0)
                                latePaymentChangesInterestProvenanceUnknown = true;
                        }
                        else if (!String.IsNullOrWhiteSpace(record.receivedDate))
                            result.Errors.Add("Payment '" + (record.description ?? "")
                                + "': planned entries cannot have an actual receipt date. "
                                + "Mark Received or clear Received on.");
                        // A missing type defaults to regular, and the comparison ignores case and
                        // surrounding spaces.
                        string paymentType = (record.type ?? "regular").Trim().ToLowerInvariant();
                        if (paymentType != "regular" && paymentType != "closing"
                            && paymentType != "extra principal" && paymentType != "balloon"
                            && paymentType != "payoff")
                            result.Errors.Add("Payment '" + (record.description ?? "")
                                + "': select a valid payment type.");
                        // The fingerprint joins scheduled date, receipt date, principal, interest
                        // and trimmed description. An exact repeat only warns, and both copies are
                        // still counted.
                        string fingerprint = record.date + "|" + (record.receivedDate ?? "")
                            + "|" + record.principal + "|" + record.interest + "|"
                            + (record.description ?? "").Trim();
                        if (!ledgerEntries.Add(fingerprint))
                            result.Warnings.Add("Possible duplicate ledger entry on "
                                + record.date + ". Review before filing.");
                        receivedPrincipal += record.principal;
                        decimal effectivePrincipal = record.principal;
                        if (!plannedPayment)
                        {
                            // Any received Payoff row arms the settlement check that runs after
                            // the loop.
                            if (paymentType == "payoff")
                                receivedOnPlannedFinalPayoff = true;
                            if (paymentType != "closing" && !String.Equals(
                                record.description,
                                "Closing down payment",
                                StringComparison.OrdinalIgnoreCase))
                                principalWithoutClosingOrPayoff += record.principal;
                            countedPrincipal += effectivePrincipal;
                            DateTime receivedDate2 = Date(PaymentRecord.EffectiveReceiptDate(record));
                            if (receivedDate2.Year == year)
                            {
                                result.PrincipalReceived += record.principal;
                                result.InterestReceived += record.interest;
                            }
                            if (receivedDate2.Year < year)
                                result.PriorPrincipal += record.principal;
                        }
                        else if (due.Year == year)
                        {
                            result.PrincipalPlanned += record.principal;
                            result.InterestPlanned += record.interest;
                        }
                    }
                }
            }
            if (assumedEveryActualReceiptDateIsSchedule)
                result.Warnings.Add("A received payment has no separate actual receipt date; "
                    + "the scheduled date was used. Verify the receipt dates on Payment Schedule before filing.");
            if (latePaymentChangesInterestProvenanceUnknown)
                result.Warnings.Add("One or more payments were received on dates different from their due dates. "
                    + "Confirm that recorded interest reflects the actual note terms; scheduled interest is not "
                    + "automatically recomputed for late payments.");
            // With the sample's 300000 seller-financed balance, received non-closing principal of
            // 299999.98 plus the one-cent tolerance is still short, so the Payoff row is rejected.
            if (receivedOnPlannedFinalPayoff && principalWithoutClosingOrPayoff
                + 0.01m < p.salePrice - p.assumedDebt - p.downPayment)
                result.Errors.Add("Payment marked Payoff does not settle the remaining seller-financed principal. "
                    + "Review all actual principal receipts or change its payment type.");

            // Sums are rounded once, after all rows have been added, so per-row values keep their
            // full precision until now.
            result.PrincipalReceived = Round(result.PrincipalReceived);
            result.InterestReceived = Round(result.InterestReceived);
            result.PrincipalPlanned = Round(result.PrincipalPlanned);
            result.InterestPlanned = Round(result.InterestPlanned);
            result.PriorPrincipal = Round(result.PriorPrincipal);
            lines[21] = result.PrincipalReceived;
            lines[22] = Round(lines[20] + lines[21]);
            if (p.relatedParty && p.relatedDispositions != null)
            {
                var seenPartYears = new HashSet<int>();
                foreach (RelatedPartyDisposition disposition in p.relatedDispositions)
                {
                    // Only years strictly before the selected year are taken, so each recursive
                    // Calculate call works on an earlier year and the recursion ends.
                    if (disposition == null || !disposition.secondDisposition
                        || disposition.year >= year || disposition.year < saleYear
                        || disposition.year > saleYear + 2) continue;
                    if (!seenPartYears.Add(disposition.year))
                    {
                        result.Errors.Add("Multiple Part III dispositions for the same year must be combined and reviewed before export.");
                        continue;
                    }
                    AnnualResult earlier = Calculate(p, disposition.year);
                    if (!earlier.Valid)
                        result.Errors.Add("Cannot carry forward related-party deemed receipts from "
                            + disposition.year + ": correct that year's Part III inputs.");
                    else if (earlier.PartIIICalculated)
                        result.PriorRelatedDeemed += earlier.Lines[34];
                }
            }
            lines[23] = Round(result.PriorPrincipal + (year <= saleYear ? 0m : lines[17])
                + result.PriorRelatedDeemed);
            // The taxable gain is payments times the ratio; with the sample, 50000 of closing
            // principal in the sale year gives 50000 × 0.3857 ≈ 19285.71.
            lines[24] = Round(lines[22] * result.Ratio);
            lines[25] = Line25ForYear(p, year);
            lines[26] = Round(lines[24] - lines[25]);
            if (lines[25] < 0 || lines[25] > lines[24])
                result.Errors.Add("Line 25 ordinary income amount must be between $0 and line 24.");
            if (lines[25] != 0)
                result.Warnings.Add("Line 25 was manually entered; validate classification and recapture support.");

            // Both ledger checks allow a one-cent tolerance to absorb rounding across many rows.
            if (receivedPrincipal + lines[17] > lines[18] + 0.01m)
                result.Errors.Add("Payment ledger: combined planned and received principal exceeds contract price. "
                    + "Reconcile remaining planned entries after any extra payment, balloon payment or payoff.");
            if (countedPrincipal + lines[17] > lines[18] + 0.01m)
                result.Errors.Add("Payment ledger: received principal plus deemed payments exceeds contract price. "
                    + "Check extra principal, closing payments and duplicate receipts.");

            decimal priorAndCurrent = Round(result.PriorPrincipal + result.PrincipalReceived);
            result.RemainingPrincipal = Math.Max(0m, Round(lines[18] - priorAndCurrent - lines[17]
                - result.PriorRelatedDeemed));
            if (p.relatedParty)
            {
                bool finalPayment = priorAndCurrent + lines[17] >= lines[18] - 0.01m;
                result.PartIIIFinalPayment = finalPayment;
                // Part III is due only from the sale year through two years after it, and only
                // while the note is still unpaid.
                result.PartIIIRequired = year >= saleYear && year <= saleYear + 2 && !finalPayment;
                // Passing false keeps the lookup from adding an empty Part III row to the project.
                RelatedPartyDisposition part = FindRelatedDisposition(p, year, false);
                if (result.PartIIIRequired)
                {
                    result.PartIIISecondDisposition = part != null && part.secondDisposition;
                    if (result.PartIIISecondDisposition)
                    {
                        if (String.IsNullOrWhiteSpace(part.disposalDate))
                            result.Errors.Add("Part III line 28: enter the second-disposition date.");
                        else
                        {
                            try
                            {
                                DateTime second = Date(part.disposalDate);
                                if (second.Year != year)
                                    result.Errors.Add("Part III second-disposition date must be within the selected tax year.");
                                if (second < saleDate)
                                    result.Errors.Add("Related-party second disposition cannot precede the original sale.");
                            }
                            catch
                            {
                                result.Errors.Add("Part III second-disposition date must be yyyy-MM-dd.");
                            }
                        }
                        string code = ExceptionCode(part);
                        result.PartIIIExceptionCode = code;
                        // The code is already trimmed and lowercased, so only a through e or the
                        // empty string pass.
                        if (code != "" && code != "a" && code != "b" && code != "c" && code != "d" && code != "e")
                            result.Errors.Add("Part III line 29: select a valid exception a–e or None.");
                        if (code != "")
                        {
                            result.PartIIIException = true;
                            if (code == "a")
                            {
                                result.Warnings.Add("Exception 29a does not apply to marketable securities; "
                                    + "the preparer must establish asset eligibility.");
                                try
                                {
                                    // AddYears(2) with <= means a second disposition exactly two
                                    // years after the sale still fails. A bad date is ignored here
                                    // because the check above already reported it.
                                    if (Date(part.disposalDate) <= saleDate.AddYears(2))
                                        result.Errors.Add("Part III exception 29a only applies when second disposition is more than 2 years after original sale.");
                                }
                                catch { }
                            }
                            if (code == "b" || code == "c" || code == "d" || code == "e")
                                result.Warnings.Add("Related-party exception 29" + code + " depends on transaction-specific evidence; "
                                    + "preserve documentation supporting eligibility.");
                            if (code == "b" || code == "c" || code == "d" || code == "e")
                            {
                                if (String.IsNullOrWhiteSpace(part.explanation))
                                    result.Errors.Add("Part III exception 29" + code + " requires preparer documentation in the Explanation field.");
                            }
                            if (code == "e")
                                result.Warnings.Add("Exception 29e requires a separate written explanation ATTACHED to the tax return; "
                                    + "the one-page PDF does not include that attachment.");
                            if (part.line36Ordinary != 0)
                                result.Errors.Add("Line 36 must remain blank when a line 29 exception applies.");
                        }
                        else
                        {
                            result.PartIIICalculated = true;
                            result.Warnings.Add("Part III line 30 must include the appropriate cumulative consideration, FMV, "
                                + "and assumed liabilities; professional review is required.");
                            if (part.cumulativeAmountRealized <= 0)
                                result.Errors.Add("Part III line 30: enter positive cumulative proceeds/FMV of the related party's disposition.");
                            lines[30] = Round(part.cumulativeAmountRealized);
                            lines[31] = lines[18];
                            lines[32] = Math.Min(lines[30], lines[31]);
                            lines[33] = Round(lines[22] + lines[23]);
                            lines[34] = Math.Max(0m, Round(lines[32] - lines[33]));
                            lines[35] = Round(lines[34] * result.Ratio);
                            lines[36] = Round(part.line36Ordinary);
                            lines[37] = Round(lines[35] - lines[36]);
                            if (lines[36] < 0 || lines[36] > lines[35])
                                result.Errors.Add("Part III line 36 must be between zero and line 35.");
                            if (lines[34] == 0)
                                result.Warnings.Add("Part III second disposition has no additional deemed receipts after line 33 offsets; review recorded payments.");
                        }
                    }
                }
                else if (part != null && part.secondDisposition && !finalPayment && year > saleYear + 2)
                    result.Warnings.Add("Second disposition occurred outside the two-year Part III reporting window; "
                        + "review the line 29a exception and filing requirements separately.");
            }
            if (result.PrincipalPlanned > 0)
                result.Warnings.Add("Planned installments are excluded from taxable receipts until marked Received.");
            if (p.payments == null || p.payments.Count == 0)
                result.Warnings.Add("No payments: go to Payment Schedule and record closing cash and any payments actually received.");
            if (p.payments != null)
            {
                // Unlike the per-row type check above, this test compares the raw type text with
                // exact case.
                bool nonstandardReceipt = p.payments.Exists(delegate(PaymentRecord payment) {
                    return payment != null && payment.type != null && (payment.type == "extra principal"
                        || payment.type == "balloon" || payment.type == "payoff");
                });
                if (nonstandardReceipt)
                    result.Warnings.Add("Extra principal, balloon or payoff recorded: review remaining planned "
                        + "note payments and contract-price reconciliation.");
            }
            return result;
        }

        /// <summary>
        /// Replaces only unreceived scheduled payments. Actual receipts remain visible and reduce the
        /// remaining seller-financed principal; interest is recomputed on the outstanding balance.
        /// </summary>
        public static List<PaymentRecord> ReforecastFuture(SaleProject p, DateTime asOf)
        {
            // Unlike Calculate, this method stops at the first inconsistency by throwing, and
            // returns nothing partial.
            if (p == null || p.payments == null)
                throw new InvalidOperationException("A sale with a payment ledger is required.");
            if (p.salePrice <= 0)
                throw new InvalidOperationException("Enter the original sale price first.");
            // The balance to re-amortize is the seller-financed amount: price minus assumed debt
            // minus down payment, 300000 for the sample.
            decimal seller = Round(p.salePrice - p.assumedDebt - p.downPayment);
            if (seller < 0)
                throw new InvalidOperationException("Sale price does not cover down payment and assumed liabilities.");
            decimal realizedPrincipal = 0;
            var completed = new List<PaymentRecord>();
            var futurePlanned = new List<PaymentRecord>();
            // Received rows pass through unchanged. Planned rows only supply their count and dates
            // for the new schedule, and their amounts are discarded.
            foreach (PaymentRecord payment in p.payments)
            {
                if (payment == null) continue;
                bool received = String.Equals(payment.status, "received", StringComparison.OrdinalIgnoreCase);
                DateTime scheduled;
                try { scheduled = Date(payment.date); }
                catch { throw new InvalidOperationException("Payment schedule contains an invalid date."); }
                if (received)
                {
                    // Received rows are checked against their receipt date, so a receipt after
                    // asOf is rejected before any schedule is rebuilt.
                    DateTime actual = Date(PaymentRecord.EffectiveReceiptDate(payment));
                    if (actual.Date > asOf.Date)
                        throw new InvalidOperationException("Cannot reforecast from a future-dated receipt. Verify actual receipt dates.");
                    // Closing rows are excluded because the down payment was already subtracted
                    // from the balance above.
                    if (payment.type != "closing" && !String.Equals(payment.description, "Closing down payment",
                        StringComparison.OrdinalIgnoreCase))
                        realizedPrincipal += payment.principal;
                    completed.Add(payment);
                }
                else if (String.Equals(payment.status, "planned", StringComparison.OrdinalIgnoreCase))
                {
                    // Every remaining planned row must fall after asOf; an overdue planned row
                    // stops the rebuild until it is resolved.
                    if (scheduled.Date <= asOf.Date)
                        throw new InvalidOperationException("A planned installment is already past due (" + payment.date
                            + "). Record what happened to overdue payments before rebuilding future installments.");
                    futurePlanned.Add(payment);
                }
                else
                    throw new InvalidOperationException("All payments must be Planned or Received.");
            }
            decimal balance = Round(seller - realizedPrincipal);
            // Half-cent tolerances separate overpayment, a fully paid note and a live balance.
            if (balance < -0.005m)
                throw new InvalidOperationException("Actual received note principal exceeds the seller-financed balance.");
            // When the balance is paid off, only the received rows come back, and all planned rows
            // are dropped.
            if (balance <= 0.005m) return completed;
            if (futurePlanned.Count == 0)
                throw new InvalidOperationException("No future planned installments remain. Add a future schedule before recalculating.");
            if (p.noteApr < 0 || p.noteApr > 100)
                throw new InvalidOperationException("Annual note rate must be between 0 and 100%.");
            // Ordinal comparison of yyyy-MM-dd strings orders them chronologically, so the new
            // rows keep the original due dates in order.
            futurePlanned.Sort(delegate(PaymentRecord a, PaymentRecord b) {
                return String.CompareOrdinal(a.date, b.date);
            });
            decimal monthlyRate = p.noteApr / 1200m;
            double r = (double)monthlyRate;
            // The standard annuity formula uses the number of remaining planned rows as the term.
            // For example, 100000 at 6% (monthly rate 0.005) over 12 rows gives 8606.64, with
            // 500.00 of interest and 8106.64 of principal in the first row.
            decimal futurePayment = r > 0
                ? Round(balance * (decimal)(r / (1 - Math.Pow(1 + r, -futurePlanned.Count))))
                : Round(balance / futurePlanned.Count);
            for (int i = 0; i < futurePlanned.Count; i++)
            {
                decimal interest = Round(balance * monthlyRate);
                // The last row absorbs whatever balance rounding has left, so the schedule ends at
                // exactly zero.
                decimal principal = i == futurePlanned.Count - 1
                    ? balance
                    : Math.Min(balance, Math.Max(0m, Round(futurePayment - interest)));
                // If the rounded payment minus interest leaves no principal, the balance could
                // never fall, so the rebuild stops.
                if (principal <= 0)
                    throw new InvalidOperationException("Rate and remaining term do not amortize the revised loan balance.");
                completed.Add(new PaymentRecord {
                    date = futurePlanned[i].date,
                    receivedDate = "",
                    principal = principal,
                    interest = interest,
                    type = "regular",
                    status = "planned",
                    source = "reforecast",
                    description = "Recalculated payment " + (i + 1)
                });
                balance = Round(balance - principal);
            }
            // The merged list of kept receipts and new planned rows is returned in date order.
            completed.Sort(delegate(PaymentRecord a, PaymentRecord b) { return String.CompareOrdinal(a.date, b.date); });
            return completed;
        }

        public static List<PaymentRecord> GenerateSchedule(SaleProject p)
        {
            if (p == null)
                throw new Exception("No sale project.");

            DateTime sold = Date(p.sold);
            DateTime first = Date(p.firstDue);
            // The first installment must fall strictly after the sale date, which keeps the
            // closing row the earliest entry.
            if (first <= sold)
                throw new Exception("First payment due date must be after sale date.");
            if (p.termMonths < 1 || p.termMonths > 480)
                throw new Exception("Term must be between 1 and 480 months.");
            if (p.noteApr < 0 || p.noteApr > 100)
                throw new Exception("Annual note interest rate must be between 0 and 100%.");
            // The negative checks share the message for the combined limit, so a negative down
            // payment reports as exceeding the price.
            if (p.downPayment < 0 || p.assumedDebt < 0 || p.downPayment + p.assumedDebt > p.salePrice)
                throw new Exception("Down payment plus assumed debt exceeds selling price.");

            decimal priced = Round(p.salePrice - p.downPayment - p.assumedDebt);
            if (priced <= 0)
                throw new Exception("No seller-financed balance remains.");

            decimal monthly = p.noteApr / 1200m;
            double r = (double)monthly;
            // With the sample, 300000 at 7% (monthly rate 7/1200) over 60 months gives an
            // installment of about 5940.36. The first row carries 1750.00 of interest and about
            // 4190.36 of principal.
            decimal installment = r > 0
                ? Round(priced * (decimal)(r / (1 - Math.Pow(1 + r, -p.termMonths))))
                : Round(priced / p.termMonths);

            var rows = new List<PaymentRecord>();
            // The down payment is written as already received on the sale date with type closing,
            // which Calculate and ReforecastFuture use to keep it apart from note principal.
            if (p.downPayment > 0)
                rows.Add(new PaymentRecord {
                    date = p.sold,
                    principal = p.downPayment,
                    interest = 0m,
                    description = "Closing down payment",
                    source = "generated",
                    status = "received",
                    receivedDate = p.sold,
                    type = "closing"
                });

            int dueDay = first.Day;
            // The loop also stops once the balance reaches zero, so rounding can leave fewer rows
            // than termMonths.
            for (int i = 0; i < p.termMonths && priced > 0; i++)
            {
                // Each month is taken from the first of the starting month and the due day is then
                // clamped. A 31st due date therefore falls on the 28th in a non-leap February and
                // returns to the 31st in March, instead of drifting as chained AddMonths would.
                DateTime month = new DateTime(first.Year, first.Month, 1).AddMonths(i);
                DateTime due = new DateTime(month.Year, month.Month, Math.Min(dueDay, DateTime.DaysInMonth(month.Year, month.Month)));
                decimal interest = Round(priced * monthly);
                // The final row takes the whole remaining balance, so rounding differences end up
                // there.
                decimal principal = (i == p.termMonths - 1)
                    ? priced
                    : Math.Min(priced, Math.Max(0m, Round(installment - interest)));
                if (principal <= 0)
                    throw new Exception("Monthly installment does not amortize the note.");
                rows.Add(new PaymentRecord {
                    date = due.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    principal = principal,
                    interest = interest,
                    description = "Scheduled payment " + (i + 1),
                    source = "generated",
                    status = "planned",
                    type = "regular"
                });
                // Each row's interest is computed on the balance left after the previous row's
                // principal, which is what amortizes the note.
                priced = Round(priced - principal);
            }
            return rows;
        }
    }
}
