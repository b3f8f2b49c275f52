/*
 * Keeps the school's fee plans, the per-student charges generated from them, the recorded
 * payments, and the payment-to-charge allocations, and derives balances, reminders and monthly
 * income from that ledger. Each public entry point checks the caller's role before touching data.
 * Fee-plan changes need an administrator, while reading and recording payments also allows the
 * Receptionist role. Each write that can change money saves first, clears _ledgerSynchronized, and
 * usually calls SynchronizeBillingLedgerAsync. That call generates any missing charges up to a
 * date and then rebuilds every allocation oldest-payment-first against due-date-ordered charges.
 * Reads synchronise before querying, so their balances match the current plans and enrollments.
 */
using Madrasati.Data;
using Madrasati.Domain.Entities;
using Madrasati.Domain.Enums;
using Madrasati.Services.Security;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Madrasati.Services.Finance;

/// <inheritdoc />
public class FinanceService : IFinanceService
{
    /// <summary>
    /// Notes value that marks seeded demo plans. Such plans are left out of plan listings, charge
    /// generation, student plan balances and payment plan resolution.
    /// </summary>
    private const string DemoFeeMarker = "DEMO_REALISTIC";
    private readonly AppDbContext _db;
    private readonly ICurrentUserContext _user;
    /// <summary>
    /// Per-instance flag set after a successful synchronisation and cleared by every write. While
    /// it is set, a synchronisation without an explicit horizon is skipped. If the read-only
    /// licence exception interrupts a run, it stays false, so the next call tries again.
    /// </summary>
    private bool _ledgerSynchronized;

    public FinanceService(AppDbContext db, ICurrentUserContext user)
    {
        _db = db;
        _user = user;
    }

    /// <summary>
    /// Lists fee plans with their class loaded, hiding demo seed rows. Active plans come first,
    /// then rows are ordered by class name and plan name.
    /// </summary>
    public async Task<IReadOnlyList<FeeStructure>> GetFeeStructuresAsync(bool activeOnly = true)
    {
        EnsureFinanceAccess();
        IQueryable<FeeStructure> q = _db.FeeStructures
            .Include(f => f.SchoolClass)
            // Demo seed fee rows are not operator-authored fee products.
            .Where(f => f.Notes != DemoFeeMarker);
        // activeOnly also drops plans with no class, because those can never generate charges.
        if (activeOnly) q = q.Where(f => f.IsActive && f.SchoolClassId != null);
        return await q.OrderByDescending(f => f.IsActive)
            .ThenBy(f => f.SchoolClass.Name).ThenBy(f => f.Name).ToListAsync();
    }

    /// <summary>
    /// Validates the plan and enforces one active plan per class, frequency and purpose. It then
    /// normalises the fields and inserts or updates the row, saves, and resynchronises the ledger
    /// so new or changed periods are billed.
    /// </summary>
    public async Task<FeeStructure> SaveFeeStructureAsync(FeeStructure feeStructure)
    {
        EnsureFinanceAdministration();
        ValidateFeeStructure(feeStructure);
        // The rule kept here is one active plan per class, frequency and purpose; the row being
        // edited is excluded by its id. The purpose is the one the frequency gives, as saved below.
        var purpose = PurposeFor(feeStructure.Frequency);
        // Only the other rows must be active for a match. Saving an inactive plan is still
        // rejected while another active plan exists for the same class, frequency and purpose.
        if (await _db.FeeStructures.AnyAsync(f =>
                f.Id != feeStructure.Id &&
                f.IsActive &&
                f.SchoolClassId == feeStructure.SchoolClassId &&
                f.Frequency == feeStructure.Frequency &&
                f.Purpose == purpose))
            throw new InvalidOperationException("An active fee plan already exists for this class and billing cycle.");

        // The class must exist, and its Level is copied onto the plan, so any Level sent by the
        // caller is replaced.
        var schoolClass = await _db.Classes.FirstOrDefaultAsync(c => c.Id == feeStructure.SchoolClassId);
        if (schoolClass == null)
            throw new InvalidOperationException("Select a valid class.");

        // Name, AcademicYear and Notes are trimmed without a null check, so callers must pass
        // non-null strings.
        feeStructure.Name = feeStructure.Name.Trim();
        feeStructure.Level = schoolClass.Level;
        feeStructure.AcademicYear = feeStructure.AcademicYear.Trim();
        feeStructure.Notes = feeStructure.Notes.Trim();
        // Effective dates are cut to midnight so that charge generation compares whole days.
        feeStructure.EffectiveFrom = feeStructure.EffectiveFrom.Date;
        feeStructure.EffectiveTo = feeStructure.EffectiveTo?.Date;
        feeStructure.Purpose = purpose;

        FeeStructure saved;
        // An Id of 0 means a new plan; the database assigns its Id on save.
        if (feeStructure.Id == 0)
        {
            saved = feeStructure;
            _db.FeeStructures.Add(saved);
        }
        else
        {
            // FirstAsync throws when no row has the Id, so updating a missing plan fails instead
            // of inserting. Only the fields copied below change; other stored columns keep their
            // values.
            saved = await _db.FeeStructures.FirstAsync(f => f.Id == feeStructure.Id);
            saved.Name = feeStructure.Name;
            saved.Level = feeStructure.Level;
            saved.SchoolClassId = feeStructure.SchoolClassId;
            saved.Amount = feeStructure.Amount;
            saved.Currency = feeStructure.Currency;
            saved.Frequency = feeStructure.Frequency;
            saved.Purpose = feeStructure.Purpose;
            saved.EffectiveFrom = feeStructure.EffectiveFrom;
            saved.EffectiveTo = feeStructure.EffectiveTo;
            saved.AcademicYear = feeStructure.AcademicYear;
            saved.IsClassDefault = feeStructure.IsClassDefault;
            saved.IsActive = feeStructure.IsActive;
            saved.Notes = feeStructure.Notes;
        }

        // The save must come before synchronisation, because charge generation reads plans with
        // AsNoTracking from the database, not from pending changes.
        await _db.SaveChangesAsync();
        _ledgerSynchronized = false;
        await SynchronizeBillingLedgerAsync();
        Audit("FeePlanSaved", saved.Id);
        return saved;
    }

    /// <summary>
    /// Returns the newest active class default, using UpdatedAt and falling back to CreatedAt.
    /// Read-only tracking is used because callers only display it.
    /// </summary>
    public Task<FeeStructure?> GetClassDefaultFeeAsync(int classId)
    {
        EnsureFinanceAccess();
        return _db.FeeStructures.AsNoTracking()
            .Where(f => f.SchoolClassId == classId && f.IsClassDefault && f.IsActive)
            .OrderByDescending(f => f.UpdatedAt ?? f.CreatedAt)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// A null amount retires the class default. Otherwise one row becomes the class's single active
    /// default for the given frequency. That row is an existing default of that frequency, an
    /// active plan that would clash with it, or a new row. Every other default row is demoted.
    /// </summary>
    public async Task<FeeStructure?> SaveClassDefaultFeeAsync(
        int classId,
        decimal? amount,
        CurrencyCode currency,
        BillingFrequency frequency)
    {
        EnsureFinanceAdministration();
        var schoolClass = await _db.Classes.FirstOrDefaultAsync(c => c.Id == classId);
        if (schoolClass == null)
            throw new InvalidOperationException("Select a valid class.");

        // Active defaults come first, then the newest, so FirstOrDefault below prefers the most
        // relevant existing row.
        var defaults = await _db.FeeStructures
            .Where(f => f.SchoolClassId == classId && f.IsClassDefault)
            .OrderByDescending(f => f.IsActive)
            .ThenByDescending(f => f.UpdatedAt ?? f.CreatedAt)
            .ToListAsync();

        // Removal only deactivates rows and stamps an end date if none is set. No synchronisation
        // runs, so charges already generated stay billed.
        if (amount == null)
        {
            foreach (var existing in defaults.Where(f => f.IsActive))
            {
                existing.IsActive = false;
                existing.EffectiveTo ??= DateTime.Today;
            }

            // Skips the save and the audit entry when there was no active default to retire.
            if (_db.ChangeTracker.HasChanges())
            {
                await _db.SaveChangesAsync();
                _ledgerSynchronized = false;
                Audit("ClassDefaultFeeRemoved", classId);
            }

            return null;
        }

        // Checked after the null case, so null means removal, while zero or a negative amount is
        // an error.
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount), "Class fee amount must be greater than zero.");

        var purpose = PurposeFor(frequency);
        // Reuses the preferred default row of the requested frequency, if any, so its Id and
        // history are kept.
        var target = defaults.FirstOrDefault(f => f.Frequency == frequency);
        var targetId = target?.Id ?? 0;
        // An active plan of the same class, frequency and purpose would break the one-active-plan
        // rule. Such a plan, even a manually saved one, is taken over as the default. For example,
        // with an active monthly plan 7 and no defaults, plan 7 becomes the default and gets the
        // new amount.
        var activeDuplicate = await _db.FeeStructures.FirstOrDefaultAsync(f =>
            f.SchoolClassId == classId && f.IsActive && f.Frequency == frequency &&
            f.Purpose == purpose && f.Id != targetId);
        if (activeDuplicate != null) target = activeDuplicate;

        // Every default row except the target loses the default flag and is deactivated. When no
        // target was found, all of them are demoted.
        foreach (var stale in defaults.Where(f => target == null || f.Id != target.Id))
        {
            stale.IsClassDefault = false;
            if (stale.IsActive)
            {
                stale.IsActive = false;
                stale.EffectiveTo ??= DateTime.Today;
            }
        }

        if (target == null)
        {
            // A new default starts today with empty academic-year and notes text; amount, currency
            // and frequency are set below.
            target = new FeeStructure
            {
                Name = "Class default fee",
                SchoolClassId = classId,
                EffectiveFrom = DateTime.Today,
                AcademicYear = string.Empty,
                Notes = string.Empty
            };
            _db.FeeStructures.Add(target);
        }

        target.Level = schoolClass.Level;
        target.Amount = amount.Value;
        target.Currency = currency;
        target.Frequency = frequency;
        target.Purpose = purpose;
        target.IsClassDefault = true;
        target.IsActive = true;
        // The end date is cleared so a reused, previously retired row bills open-ended again; its
        // EffectiveFrom is left as stored.
        target.EffectiveTo = null;
        await _db.SaveChangesAsync();
        _ledgerSynchronized = false;
        await SynchronizeBillingLedgerAsync();
        Audit("ClassDefaultFeeSaved", target.Id);
        return target;
    }

    /// <summary>
    /// Deactivation keeps any end date already set and does not resynchronise. Generated charges
    /// remain owed, and later generation skips the inactive plan.
    /// </summary>
    public async Task<bool> DeactivateFeeStructureAsync(int feeStructureId)
    {
        EnsureFinanceAdministration();
        var fee = await _db.FeeStructures.FirstOrDefaultAsync(f => f.Id == feeStructureId);
        if (fee == null) return false;

        fee.IsActive = false;
        fee.EffectiveTo ??= DateTime.Today;
        await _db.SaveChangesAsync();
        _ledgerSynchronized = false;
        Audit("FeePlanDeactivated", fee.Id);
        return true;
    }

    /// <summary>
    /// Reactivation clears the end date and keeps EffectiveFrom. The next generation therefore
    /// backfills any periods skipped while the plan was inactive, from the later of EffectiveFrom
    /// and each enrollment date.
    /// </summary>
    public async Task<bool> ActivateFeeStructureAsync(int feeStructureId)
    {
        EnsureFinanceAdministration();
        var fee = await _db.FeeStructures.FirstOrDefaultAsync(f => f.Id == feeStructureId);
        if (fee == null) return false;

        fee.IsActive = true;
        fee.EffectiveTo = null;
        await _db.SaveChangesAsync();
        _ledgerSynchronized = false;
        await SynchronizeBillingLedgerAsync();
        Audit("FeePlanActivated", fee.Id);
        return true;
    }

    /// <summary>
    /// Deletes a plan and its generated charges only when no payment names it and no allocation
    /// touches its charges. Otherwise it returns HasFinancialHistory and leaves everything in
    /// place.
    /// </summary>
    public async Task<FeeStructureDeleteResult> DeleteFeeStructureAsync(int feeStructureId)
    {
        EnsureFinanceAdministration();
        var fee = await _db.FeeStructures.FirstOrDefaultAsync(f => f.Id == feeStructureId);
        if (fee == null) return FeeStructureDeleteResult.NotFound;

        var hasPayments = await _db.Payments.AnyAsync(p => p.FeeStructureId == feeStructureId);
        var hasAllocations = await _db.PaymentAllocations.AnyAsync(a =>
            a.StudentCharge != null && a.StudentCharge.FeeStructureId == feeStructureId);
        if (hasPayments || hasAllocations) return FeeStructureDeleteResult.HasFinancialHistory;

        // The charge removal and the plan removal are committed together under one transaction.
        await using var transaction = await _db.Database.BeginTransactionAsync();
        var charges = await _db.StudentCharges
            .Where(c => c.FeeStructureId == feeStructureId)
            .ToListAsync();
        _db.StudentCharges.RemoveRange(charges);
        _db.FeeStructures.Remove(fee);
        await _db.SaveChangesAsync();
        await transaction.CommitAsync();
        // No synchronisation here; the next read rebuilds allocations without the deleted charges.
        _ledgerSynchronized = false;
        Audit("FeePlanDeleted", feeStructureId);
        return FeeStructureDeleteResult.Deleted;
    }

    // Student-level financial position.
    public async Task<IReadOnlyList<StudentFinanceSummary>> GetStudentSummariesAsync(string? search = null)
    {
        // Builds one summary per active student, optionally filtered by a LIKE match on names or
        // parent details. All figures use a single currency per student.
        EnsureFinanceAccess();
        // Synchronising first makes sure charges due today exist and allocations are current
        // before balances are summed.
        await SynchronizeBillingLedgerAsync();
        var q = _db.Students.Where(s => s.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            q = q.Where(s =>
                EF.Functions.Like(s.FirstName, $"%{term}%")
                || EF.Functions.Like(s.LastName, $"%{term}%")
                || EF.Functions.Like(s.ParentName, $"%{term}%")
                || EF.Functions.Like(s.ParentPhone, $"%{term}%"));
        }

        var students = await q.OrderBy(s => s.LastName).ThenBy(s => s.FirstName).ToListAsync();
        if (students.Count == 0) return Array.Empty<StudentFinanceSummary>();

        var ids = students.Select(s => s.Id).ToList();
        // Only unvoided charges already due count toward what the student owes; future charges are
        // ignored.
        var charges = await _db.StudentCharges.AsNoTracking()
            .Include(c => c.Allocations)
            .Where(c => ids.Contains(c.StudentId)
                     && !c.IsVoided
                     && c.DueDate <= DateTime.Today)
            .ToListAsync();
        // All of the student's payments are loaded, whether or not they name a plan, so
        // unallocated cash shows as credit.
        var payments = await _db.Payments.AsNoTracking()
            .Include(p => p.Allocations)
            .Where(p => ids.Contains(p.StudentId))
            .ToListAsync();
        var classes = await _db.ClassEnrollments.AsNoTracking()
            .Include(e => e.SchoolClass)
            .Where(e => ids.Contains(e.StudentId) && e.IsActive)
            .ToListAsync();

        return students.Select(student =>
        {
            var studentCharges = charges.Where(c => c.StudentId == student.Id).ToList();
            var anchorCharge = studentCharges.FirstOrDefault();
            // The summary currency is that of the first loaded charge, else the first payment,
            // else NGN. Amounts in any other currency are left out of every total.
            var currency = anchorCharge?.Currency
                ?? payments.FirstOrDefault(p => p.StudentId == student.Id)?.Currency
                ?? CurrencyCode.NGN;
            var due = studentCharges.Where(c => c.Currency == currency).Sum(c => c.Amount);
            var allocated = studentCharges.Where(c => c.Currency == currency)
                .Sum(c => c.Allocations.Sum(a => a.Amount));
            var paid = payments.Where(p => p.StudentId == student.Id && p.Currency == currency)
                .Sum(p => p.Amount);
            // Credit is cash not allocated to a counted charge, floored at zero. For example, with
            // 30000 due, 20000 allocated and 25000 paid, the balance is 10000 and the credit is
            // 5000.
            var credit = Math.Max(0, paid - allocated);
            var classNames = string.Join(", ", classes
                .Where(e => e.StudentId == student.Id && e.SchoolClass != null)
                .Select(e => e.SchoolClass.Name)
                .Distinct());
            // The record's PaidAmount receives the allocated total, not the raw sum of payments.
            return new StudentFinanceSummary(student, due, allocated,
                Math.Max(0, due - allocated), credit, classNames, currency);
        }).ToList();
    }

    /// <summary>
    /// Current fee plans for the student's currently enrolled classes. Historical
    /// classes never retain a live payment plan, and an inactive plan is included
    /// only when it is explicitly requested.
    /// </summary>
    public async Task<IReadOnlyList<StudentPaymentPlanBalance>> GetStudentPaymentPlansAsync(
        int studentId,
        int? includeFeeStructureId = null)
    {
        // Reports per-plan balances only for classes the student is actively enrolled in. An
        // inactive plan appears only when its Id is passed in includeFeeStructureId.
        EnsureFinanceAccess();
        await SynchronizeBillingLedgerAsync();

        var enrolledClassIds = await _db.ClassEnrollments.AsNoTracking()
            .Where(e => e.StudentId == studentId && e.IsActive)
            .Select(e => e.SchoolClassId)
            .ToListAsync();
        // With no active enrollment there is no plan to report, whatever payments exist.
        if (enrolledClassIds.Count == 0)
            return Array.Empty<StudentPaymentPlanBalance>();

        var plans = await _db.FeeStructures.AsNoTracking()
            .Include(f => f.SchoolClass)
            .Where(f => f.SchoolClassId != null
                     && enrolledClassIds.Contains(f.SchoolClassId.Value)
                     && f.Notes != DemoFeeMarker
                     && (f.IsActive || f.Id == includeFeeStructureId))
            .OrderByDescending(f => f.IsActive)
            .ThenBy(f => f.SchoolClass.Name)
            .ThenBy(f => f.Name)
            .ToListAsync();
        if (plans.Count == 0)
            return Array.Empty<StudentPaymentPlanBalance>();

        var planIds = plans.Select(f => f.Id).ToList();
        // Charges here carry no due-date filter, so every unvoided charge generated so far counts
        // toward the plan's outstanding amount.
        var charges = await _db.StudentCharges.AsNoTracking()
            .Include(c => c.Allocations)
            .Where(c => c.StudentId == studentId && !c.IsVoided
                     && c.FeeStructureId != null && planIds.Contains(c.FeeStructureId.Value))
            .ToListAsync();
        // Only payments tagged with one of these plans are loaded, so unallocated payments never
        // add to a plan's credit.
        var payments = await _db.Payments.AsNoTracking()
            .Include(p => p.Allocations)
            .Where(p => p.StudentId == studentId && p.FeeStructureId != null
                     && planIds.Contains(p.FeeStructureId.Value))
            .ToListAsync();

        return plans.Select(plan =>
        {
            var ownCharges = charges.Where(c => c.FeeStructureId == plan.Id).ToList();
            var ownPayments = payments.Where(p => p.FeeStructureId == plan.Id).ToList();
            // The allocated total can include cash from plan-less payments, so credit can fall
            // below zero and is floored. For example, due 30000, allocated 25000 and plan payments
            // 20000 give outstanding 5000 and credit 0.
            var due = ownCharges.Sum(c => c.Amount);
            var allocated = ownCharges.Sum(c => c.Allocations.Sum(a => a.Amount));
            // FIFO may allocate this plan's cash across that student's charges,
            // so report collected plan payments directly; derive only unapplied cash.
            var paid = ownPayments.Sum(p => p.Amount);
            return new StudentPaymentPlanBalance(
                plan.Id,
                plan.Name,
                plan.SchoolClass?.Name ?? plan.Level,
                plan.Frequency,
                plan.Purpose,
                plan.Currency,
                plan.Amount,
                Math.Max(0, due - allocated),
                Math.Max(0, paid - allocated),
                plan.IsActive,
                plan.IsClassDefault);
        })
        .OrderByDescending(plan => plan.OutstandingAmount > 0)
        .ThenByDescending(plan => plan.IsActive)
        .ThenBy(plan => plan.ClassName)
        .ThenBy(plan => plan.PlanName)
        .ToList();
    }

    public async Task<Payment> RecordPaymentAsync(
        int studentId, int feeStructureId, decimal amount,
        PaymentMethod method, DateTime paidAt, string? reference, string? notes)
    {
        // Records a payment against a plan; its currency and purpose come from that plan, not from
        // the caller.
        EnsureFinanceAccess();
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount), "Payment amount must be greater than zero.");

        // The plan must be active, not demo, and belong to a class the student is actively
        // enrolled in; otherwise this throws before anything is added.
        var plan = await ResolveStudentPaymentPlanAsync(studentId, feeStructureId, false);

        var payment = new Payment
        {
            StudentId = studentId,
            FeeStructureId = plan.Id,
            Amount = amount,
            Currency = plan.Currency,
            Method = method,
            Purpose = plan.Purpose,
            CustomPurpose = string.Empty,
            PaidAt = paidAt,
            // Periodicity belongs to FeeStructure.
            SubscriptionMonth = null,
            SubscriptionYear = null,
            Reference = reference?.Trim() ?? string.Empty,
            Notes = notes?.Trim() ?? string.Empty
        };
        _db.Payments.Add(payment);

        await _db.SaveChangesAsync();
        _ledgerSynchronized = false;
        // Synchronisation allocates the new payment to the plan's oldest open charges.
        await SynchronizeBillingLedgerAsync();
        // The audit runs after saving, so the payment's Id is the assigned one.
        Audit("PaymentRecorded", payment.Id, studentId);
        return payment;
    }

    public async Task<Payment> RecordUnallocatedPaymentAsync(
        int studentId, decimal amount, CurrencyCode currency,
        PaymentMethod method, DateTime paidAt, string? reference, string? notes)
    {
        // Records cash with no plan, purpose Other and a caller-chosen currency, for an active
        // student only.
        EnsureFinanceAccess();
        if (amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(amount), "Payment amount must be greater than zero.");
        var studentIsActive = await _db.Students.AnyAsync(student =>
            student.Id == studentId && student.IsActive);
        if (!studentIsActive)
            throw new InvalidOperationException("Select an active student.");

        var payment = new Payment
        {
            StudentId = studentId,
            FeeStructureId = null,
            Amount = amount,
            Currency = currency,
            Method = method,
            Purpose = PaymentPurpose.Other,
            CustomPurpose = string.Empty,
            PaidAt = paidAt,
            SubscriptionMonth = null,
            SubscriptionYear = null,
            Reference = reference?.Trim() ?? string.Empty,
            Notes = notes?.Trim() ?? string.Empty
        };
        // Reconciliation gives such a payment only to charges whose purpose is also Other and
        // whose currency matches. Plans saved through this class never get Other, so the money
        // usually shows up as credit in the student summary.
        _db.Payments.Add(payment);

        await _db.SaveChangesAsync();
        _ledgerSynchronized = false;
        await SynchronizeBillingLedgerAsync();
        Audit("UnallocatedPaymentRecorded", payment.Id, studentId);
        return payment;
    }

    /// <summary>
    /// The newest 20 payments by default, with no search or date bounds.
    /// </summary>
    public Task<IReadOnlyList<Payment>> GetRecentPaymentsAsync(int take = 20)
        => GetPaymentsAsync(null, null, null, take);

    public async Task<IReadOnlyList<Payment>> GetPaymentsAsync(
        string? studentSearch, DateTime? from, DateTime? to, int take = 200)
    {
        EnsureFinanceAccess();
        // Loads the student and the plan with its class, so the list can show names without
        // further queries.
        IQueryable<Payment> q = _db.Payments
            .Include(p => p.Student)
            .Include(p => p.FeeStructure)
                .ThenInclude(f => f!.SchoolClass);

        if (!string.IsNullOrWhiteSpace(studentSearch))
        {
            var s = studentSearch.Trim();
            q = q.Where(p => p.Student != null &&
                (EF.Functions.Like(p.Student.FirstName, $"%{s}%") ||
                 EF.Functions.Like(p.Student.LastName, $"%{s}%") ||
                 EF.Functions.Like(p.Student.ParentName, $"%{s}%") ||
                 EF.Functions.Like(p.Student.ParentPhone, $"%{s}%")));
        }
        // The lower bound starts at midnight of the from day, so its time of day is ignored.
        if (from.HasValue) q = q.Where(p => p.PaidAt >= from.Value.Date);
        if (to.HasValue)
        {
            // The upper bound becomes midnight after the to day, used exclusively. For example, a
            // to value on the 10th at 15:00 keeps payments up to the end of the 10th.
            var inclusiveTo = to.Value.Date.AddDays(1);
            q = q.Where(p => p.PaidAt < inclusiveTo);
        }

        // Id breaks ties between payments with the same PaidAt, so paging with take stays stable.
        return await q.OrderByDescending(p => p.PaidAt)
            .ThenByDescending(p => p.Id)
            .Take(take)
            .ToListAsync();
    }

    /// <summary>
    /// Overwrites an existing payment and reallocates the ledger. It returns false when the Id is
    /// unknown.
    /// </summary>
    public async Task<bool> UpdatePaymentAsync(Payment payment)
    {
        EnsureFinanceAccess();
        if (payment.Amount <= 0)
            throw new ArgumentOutOfRangeException(nameof(payment.Amount), "Payment amount must be greater than zero.");

        var existing = await _db.Payments.FirstOrDefaultAsync(p => p.Id == payment.Id);
        if (existing == null) return false;

        existing.StudentId = payment.StudentId;
        existing.Amount = payment.Amount;
        existing.Method = payment.Method;
        existing.CustomPurpose = string.Empty;
        existing.PaidAt = payment.PaidAt;
        existing.SubscriptionMonth = null;
        existing.SubscriptionYear = null;
        // Reference and Notes are trimmed without a null check, so the incoming payment must carry
        // non-null strings.
        existing.Reference = payment.Reference.Trim();
        existing.Notes = payment.Notes.Trim();

        // Without a plan, the caller's currency is kept and the purpose is Other, as in
        // RecordUnallocatedPaymentAsync.
        if (payment.FeeStructureId == null)
        {
            var studentIsActive = await _db.Students.AnyAsync(student =>
                student.Id == payment.StudentId && student.IsActive);
            if (!studentIsActive)
                throw new InvalidOperationException("Select an active student.");
            existing.FeeStructureId = null;
            existing.Currency = payment.Currency;
            existing.Purpose = PaymentPurpose.Other;
        }
        else
        {
            // An inactive plan is accepted here, so payments on a retired plan stay editable. The
            // student must still be actively enrolled in the plan's class.
            var plan = await ResolveStudentPaymentPlanAsync(payment.StudentId, payment.FeeStructureId.Value, true);
            existing.FeeStructureId = plan.Id;
            existing.Currency = plan.Currency;
            existing.Purpose = plan.Purpose;
        }

        await _db.SaveChangesAsync();
        _ledgerSynchronized = false;
        await SynchronizeBillingLedgerAsync();
        Audit("PaymentUpdated", payment.Id, payment.StudentId);
        return true;
    }

    public async Task<IReadOnlyList<PaymentReminder>> GetPaymentRemindersAsync()
    {
        // Builds one reminder per active student who has an unpaid charge due within the next
        // seven days or earlier. Each reminder points at that student's earliest unpaid charge.
        EnsureFinanceAccess();
        var today = DateTime.Today;
        // Reminders look one week ahead; charges already past due are always included. The
        // ledger is synchronised through that horizon, so the coming week's charges exist.
        var horizon = today.AddDays(7);
        await SynchronizeBillingLedgerAsync(horizon);

        var charges = await _db.StudentCharges.AsNoTracking()
            .Include(c => c.Student)
            .Include(c => c.Allocations)
            .Where(c => !c.IsVoided && c.Student.IsActive && c.DueDate <= horizon)
            .ToListAsync();

        // A charge counts as unpaid while its allocations sum to less than its amount. Only the
        // oldest such charge per student is kept.
        var unpaid = charges
            .Where(c => c.Amount - c.Allocations.Sum(a => a.Amount) > 0)
            .GroupBy(c => c.StudentId)
            .Select(g => g.OrderBy(c => c.DueDate).First())
            .ToList();
        var studentIds = unpaid.Select(c => c.StudentId).ToList();

        // The latest payment of any plan or currency is looked up per student; newest PaidAt
        // first, with Id as tie-break.
        var payments = await _db.Payments.AsNoTracking()
            .Where(p => studentIds.Contains(p.StudentId))
            .OrderByDescending(p => p.PaidAt)
            .ThenByDescending(p => p.Id)
            .ToListAsync();
        var lastByStudent = payments
            .GroupBy(p => p.StudentId)
            .ToDictionary(g => g.Key, g => g.First());

        return unpaid
            .Select(charge =>
            {
                lastByStudent.TryGetValue(charge.StudentId, out var lastPayment);
                return new PaymentReminder(
                    charge.Student,
                    charge.DueDate.Date,
                    lastPayment?.PaidAt.ToLocalTime().Date,
                    lastPayment?.Amount,
                    charge.Currency,
                    (charge.DueDate.Date - today).Days,
                    lastPayment != null);
            })
            .OrderBy(r => r.DaysUntilDue > 0 ? 1 : 0)
            .ThenBy(r => r.DueDate)
            .ThenBy(r => r.Student.LastName)
            .ToList();
    }

    /// <summary>
    /// Sums the obligations due in the month and the money allocated to those charges.
    /// Paid revenue is the amount allocated to those current charges, never a
    /// broad payment-row filter that could include future, deferred or voided charges.
    /// </summary>
    public async Task<MonthlyIncomeSummary> GetMonthlyIncomeSummaryAsync(DateTime? month = null)
    {
        EnsureFinanceAccess();
        // Synchronises through the given date, or today, before reading that month's charges.
        await SynchronizeBillingLedgerAsync(month ?? DateTime.Today);
        var selected = month ?? DateTime.Today;
        // The month runs from its first day up to, but excluding, the first day of the next month.
        var monthStart = new DateTime(selected.Year, selected.Month, 1);
        var nextMonth = monthStart.AddMonths(1);
        var activeStudentCount = await _db.Students.CountAsync(s => s.IsActive);

        // Only unvoided charges due in the month are counted, so future, other-month or voided
        // bills never enter the totals.
        var monthCharges = await _db.StudentCharges.AsNoTracking()
            .Include(c => c.Allocations)
            .Where(c => !c.IsVoided && c.DueDate >= monthStart && c.DueDate < nextMonth)
            .ToListAsync();

        var expectedBreakdown = monthCharges
            .GroupBy(c => c.Currency)
            .Select(g => new MonthlyIncomeAmount(g.Key, g.Sum(c => c.Amount)))
            .OrderByDescending(x => x.Amount)
            .ToList();
        // Collected money is what has been allocated to those same charges, per currency.
        // Currencies with nothing collected are dropped.
        var paid = monthCharges
            .GroupBy(c => c.Currency)
            .Select(g => new MonthlyIncomeAmount(
                g.Key,
                g.Sum(c => c.Allocations.Sum(a => a.Amount))))
            .Where(x => x.Amount > 0)
            .OrderByDescending(x => x.Amount)
            .ToList();
        // Remaining is expected minus collected per currency, floored at zero and dropped when
        // zero.
        var remaining = expectedBreakdown
            .Select(item => new MonthlyIncomeAmount(
                item.Currency,
                Math.Max(0, item.Amount - (paid.FirstOrDefault(x => x.Currency == item.Currency)?.Amount ?? 0))))
            .Where(x => x.Amount > 0)
            .ToList();

        // The primary currency is the one with the largest expected total, else the largest
        // collected, else NGN. The percentage uses that currency only.
        var primaryCurrency = expectedBreakdown.FirstOrDefault()?.Currency
            ?? paid.FirstOrDefault()?.Currency
            ?? CurrencyCode.NGN;
        var expected = expectedBreakdown.FirstOrDefault(x => x.Currency == primaryCurrency)?.Amount ?? 0m;
        var collected = paid.FirstOrDefault(x => x.Currency == primaryCurrency)?.Amount ?? 0m;
        // For example, 200000 expected and 150000 collected give 75. Overpayment is capped at 100,
        // and nothing expected gives 0.
        var percent = expected <= 0 ? 0 : Math.Min(100, (double)(collected / expected) * 100);
        // Counts students with any allocation on a charge of the month, so a partial payment
        // counts as paid.
        var paidStudents = monthCharges
            .Where(c => c.Allocations.Count > 0)
            .Select(c => c.StudentId)
            .Distinct()
            .Count();
        return new MonthlyIncomeSummary(
            monthStart,
            activeStudentCount,
            paidStudents,
            expectedBreakdown,
            paid,
            remaining,
            percent);
    }

    /// <summary>
    /// Removes a payment and resynchronises. The student's remaining payments are then reallocated
    /// from scratch, so later cash can cover charges this one had paid.
    /// </summary>
    public async Task<bool> DeletePaymentAsync(int paymentId)
    {
        EnsureFinanceAccess();
        var payment = await _db.Payments.FindAsync(paymentId);
        if (payment == null) return false;

        var studentId = payment.StudentId;
        _db.Payments.Remove(payment);
        await _db.SaveChangesAsync();
        _ledgerSynchronized = false;
        await SynchronizeBillingLedgerAsync();
        Audit("PaymentDeleted", paymentId, studentId);
        return true;
    }

    private async Task SynchronizeBillingLedgerAsync(DateTime? throughDate = null)
    {
        // An explicit horizon always runs, because a cached run for today may not cover a later
        // date.
        if (_ledgerSynchronized && throughDate == null) return;
        try
        {
            // Charges are generated before reconciliation so that newly billed periods can receive
            // existing cash in the same pass.
            await GenerateChargesAsync((throughDate ?? DateTime.Today).Date);
            await ReconcileAllocationsAsync();
            _ledgerSynchronized = true;
        }
        catch (Domain.Licensing.LicenseReadOnlyException)
        {
            // License-expired reads must remain usable.
            Log.Debug("Billing ledger synchronization skipped because the license is in read-only mode");
        }
    }

    /// <summary>
    /// Materializes missing period charges between each effective enrollment and the
    /// requested horizon. Existing rows, including voided ones, are never regenerated.
    /// </summary>
    private async Task GenerateChargesAsync(DateTime throughDate)
    {
        // Loads active, classed, non-demo plans that start by the horizon. Plans whose end date
        // falls before their start are dropped.
        var plans = await _db.FeeStructures.AsNoTracking()
            .Where(f => f.IsActive && f.SchoolClassId != null
                     && f.Notes != DemoFeeMarker
                     && f.EffectiveFrom <= throughDate
                     && (f.EffectiveTo == null || f.EffectiveTo >= f.EffectiveFrom))
            .ToListAsync();
        if (plans.Count == 0) return;

        var classIds = plans.Select(f => f.SchoolClassId!.Value).Distinct().ToList();
        // Only active enrollments of active students are billed.
        var enrollments = await _db.ClassEnrollments.AsNoTracking()
            .Include(e => e.Student)
            .Where(e => e.IsActive && e.Student.IsActive && classIds.Contains(e.SchoolClassId))
            .ToListAsync();
        var planIds = plans.Select(f => f.Id).ToList();
        // Existing identities are loaded without a voided filter, so a voided period is never
        // billed again.
        var existingCharges = await _db.StudentCharges.AsNoTracking()
            .Where(c => c.FeeStructureId != null && planIds.Contains(c.FeeStructureId.Value))
            .Select(c => new { c.StudentId, c.FeeStructureId, c.PeriodKey })
            .ToListAsync();
        var existingIdentities = existingCharges
            .Select(c => ChargeIdentity(c.StudentId, c.FeeStructureId!.Value, c.PeriodKey))
            .ToHashSet(StringComparer.Ordinal);
        // The label comes from the first settings row. When it is missing or blank, it falls back
        // to the horizon's year, so a horizon in year N gives the label N-(N+1).
        var currentAcademicYear = await _db.AppSettings.AsNoTracking()
            .Select(s => s.AcademicYearLabel)
            .FirstOrDefaultAsync() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(currentAcademicYear))
            currentAcademicYear = $"{throughDate.Year}-{throughDate.Year + 1}";

        foreach (var plan in plans)
        {
            foreach (var enrollment in enrollments.Where(e => e.SchoolClassId == plan.SchoolClassId))
            {
                // Billing for an enrollment starts at the later of the plan start and the local
                // enrollment date. It ends at the earlier of the horizon and the plan end.
                var start = Later(plan.EffectiveFrom.Date, enrollment.EnrollmentDate.ToLocalTime().Date);
                var end = plan.EffectiveTo.HasValue
                    ? Earlier(throughDate, plan.EffectiveTo.Value.Date)
                    : throughDate;
                // Skips enrollments that begin after the plan ended or after the horizon.
                if (start > end) continue;

                foreach (var periodItem in BuildPeriods(
                             plan.Frequency, start, end, currentAcademicYear, enrollment.Id))
                {
                    var identity = ChargeIdentity(enrollment.StudentId, plan.Id, periodItem.Key);
                    // HashSet.Add returns false for an identity already stored or already added in
                    // this run, so repeated runs and overlapping enrollments never duplicate a
                    // period.
                    if (!existingIdentities.Add(identity)) continue;
                    _db.StudentCharges.Add(new StudentCharge
                    {
                        StudentId = enrollment.StudentId,
                        SchoolClassId = enrollment.SchoolClassId,
                        FeeStructureId = plan.Id,
                        AcademicYear = currentAcademicYear,
                        PeriodKey = periodItem.Key,
                        DueDate = periodItem.Due,
                        Amount = plan.Amount,
                        Currency = plan.Currency,
                        Purpose = plan.Purpose,
                        Description = plan.Name,
                        IsVoided = false
                    });
                }
            }
        }

        // Saves only when new charges were queued, avoiding a round trip on runs that generate
        // nothing.
        if (_db.ChangeTracker.Entries<StudentCharge>().Any(e => e.State == EntityState.Added))
            await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Rebuilds each payment's allocation set from its student's unvoided charges in due-date
    /// order. A payment only covers charges of its own currency and purpose, and of its
    /// fee plan when it has one.
    /// </summary>
    private async Task ReconcileAllocationsAsync()
    {
        // Payments are processed oldest first, with Id as tie-break, so earlier cash settles
        // earlier charges.
        var payments = await _db.Payments.AsNoTracking()
            .OrderBy(p => p.PaidAt)
            .ThenBy(p => p.Id)
            .ToListAsync();
        // The allocation set is recomputed from all payments and unvoided charges each time.
        var charges = await _db.StudentCharges.AsNoTracking()
            .Where(c => !c.IsVoided)
            .OrderBy(c => c.DueDate)
            .ThenBy(c => c.Id)
            .ToListAsync();
        var desired = new List<(int PaymentId, int StudentChargeId, decimal Amount)>();

        foreach (var studentPayments in payments.GroupBy(p => p.StudentId))
        {
            // Balances start at each charge's full amount and are shared by all of the student's
            // payments, so what one payment covers is gone for the next.
            var balances = charges
                .Where(c => c.StudentId == studentPayments.Key)
                .ToDictionary(c => c.Id, c => c.Amount);
            foreach (var payment in studentPayments)
            {
                var remaining = payment.Amount;
                // The Where is evaluated lazily, so each charge's balance is checked as the loop
                // reaches it, after earlier payments have reduced it.
                foreach (var charge in charges.Where(charge =>
                             charge.StudentId == payment.StudentId &&
                             charge.Currency == payment.Currency &&
                             charge.Purpose == payment.Purpose &&
                             (payment.FeeStructureId == null || charge.FeeStructureId == payment.FeeStructureId) &&
                             balances[charge.Id] > 0))
                {
                    // For example, a payment of 15000 against two 10000 charges gives 10000 to the
                    // first and 5000 to the second. A later payment of 8000 then gives 5000 to the
                    // second and leaves 3000 unapplied. That unapplied cash is never stored and
                    // appears only as derived credit.
                    var applied = Math.Min(remaining, balances[charge.Id]);
                    if (applied <= 0) break;
                    desired.Add((payment.Id, charge.Id, applied));
                    balances[charge.Id] -= applied;
                    remaining -= applied;
                    if (remaining <= 0) break;
                }
            }
        }

        var current = await _db.PaymentAllocations.AsNoTracking()
            .Select(a => new { a.PaymentId, a.StudentChargeId, a.Amount })
            .ToListAsync();
        var desiredSignature = desired
            .Select(a => AllocationIdentity(a.PaymentId, a.StudentChargeId, a.Amount))
            .OrderBy(x => x)
            .ToArray();
        var currentSignature = current
            .Select(a => AllocationIdentity(a.PaymentId, a.StudentChargeId, a.Amount))
            .OrderBy(x => x)
            .ToArray();
        // Identical sorted signatures mean the stored allocations already match, so nothing is
        // written.
        if (desiredSignature.SequenceEqual(currentSignature, StringComparer.Ordinal)) return;

        // Any difference replaces every allocation row in the database with the computed set in
        // one save.
        var currentRows = await _db.PaymentAllocations.ToListAsync();
        _db.PaymentAllocations.RemoveRange(currentRows);
        _db.PaymentAllocations.AddRange(desired.Select(a => new PaymentAllocation
        {
            PaymentId = a.PaymentId,
            StudentChargeId = a.StudentChargeId,
            Amount = a.Amount
        }));
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Period keys are deterministic so repeated generation cannot duplicate a bill.
    /// Monthly anchors retain day-of-month while clamping shorter months.
    /// </summary>
    private static IEnumerable<(string Key, DateTime Due)> BuildPeriods(
        BillingFrequency frequency, DateTime start, DateTime end, string academicYear, int enrollmentId)
    {
        // The fee plan's academic-year text is audit data only.
        // Schedule from the enrollment and plan effective dates.
        if (frequency == BillingFrequency.OneTime)
        {
            // One-time charges are keyed by enrollment, so a new enrollment in the class bills the
            // fee again. The charge is due on the first billable day.
            yield return ($"O:{enrollmentId}", start);
            yield break;
        }
        if (frequency == BillingFrequency.Annually)
        {
            // Annual charges are keyed by the academic-year label, so one is billed per student
            // and plan per label, due on the first billable day.
            yield return ($"Y:{academicYear}", start);
            yield break;
        }

        // Any frequency other than one-time or annual is billed monthly from the month of start,
        // on start's day of the month.
        var cursor = new DateTime(start.Year, start.Month, 1);
        var anchorDay = start.Day;
        while (cursor <= end)
        {
            // For example, a start on the 31st gives a due date of the 28th in a 28-day February
            // and the 31st again in March.
            var day = Math.Min(anchorDay, DateTime.DaysInMonth(cursor.Year, cursor.Month));
            var due = new DateTime(cursor.Year, cursor.Month, day);
            if (due < start) due = start;
            // A month is billed only once its due date falls within end. For example, with anchor
            // day 20 and end on the 15th, that month waits for a later run.
            if (due <= end)
                yield return ($"M:{cursor:yyyy-MM}", due);
            cursor = cursor.AddMonths(1);
        }
    }

    private static void ValidateFeeStructure(FeeStructure fee)
    {
        // A null or non-positive class Id fails this pattern test, so every plan must belong to a
        // class.
        if (fee.SchoolClassId is not > 0)
            throw new InvalidOperationException("Select a class for this fee plan.");
        if (string.IsNullOrWhiteSpace(fee.Name))
            throw new InvalidOperationException("Enter a fee plan name.");
        if (fee.Amount <= 0)
            throw new InvalidOperationException("Fee amount must be greater than zero.");
        if (fee.EffectiveTo.HasValue && fee.EffectiveTo.Value.Date < fee.EffectiveFrom.Date)
            throw new InvalidOperationException("The end date cannot be earlier than the start date.");
    }

    private async Task<FeeStructure> ResolveStudentPaymentPlanAsync(
        int studentId, int feeStructureId, bool allowInactive)
    {
        // The plan must exist, belong to a class and not be a demo row. Being inactive fails
        // unless allowInactive is set.
        var plan = await _db.FeeStructures.Include(f => f.SchoolClass)
            .FirstOrDefaultAsync(f => f.Id == feeStructureId &&
                f.SchoolClassId != null &&
                f.Notes != DemoFeeMarker);
        if (plan == null || (!plan.IsActive && !allowInactive))
            throw new InvalidOperationException("Select an active fee plan.");

        // The student must be actively enrolled in the plan's class, so cash cannot be booked to
        // another class's plan.
        var enrolled = await _db.ClassEnrollments.AsNoTracking()
            .AnyAsync(e => e.StudentId == studentId &&
                e.SchoolClassId == plan.SchoolClassId &&
                e.IsActive);

        if (!enrolled)
            throw new InvalidOperationException("The selected fee plan does not belong to this student's classes.");

        return plan;
    }

    /// <summary>
    /// Frequency decides purpose: annual maps to AnnualTuition, one-time to ExamFee, and every
    /// other value to MonthlyTuition.
    /// </summary>
    private static PaymentPurpose PurposeFor(BillingFrequency frequency) => frequency switch
    {
        BillingFrequency.Annually => PaymentPurpose.AnnualTuition,
        BillingFrequency.OneTime => PaymentPurpose.ExamFee,
        _ => PaymentPurpose.MonthlyTuition
    };

    /// <summary>
    /// Key used to detect an already generated charge for a student, plan and period.
    /// </summary>
    private static string ChargeIdentity(int studentId, int planId, string periodKey)
        => $"{studentId}:{planId}:{periodKey}";

    /// <summary>
    /// The 0.00#### format gives equal values with different decimal scales the same text. It keeps
    /// up to six decimal places.
    /// </summary>
    private static string AllocationIdentity(int paymentId, int chargeId, decimal amount)
        => $"{paymentId}:{chargeId}:{amount:0.00####}";

    /// <summary>
    /// On ties both helpers return the left argument.
    /// </summary>
    private static DateTime Later(DateTime left, DateTime right) => left >= right ? left : right;
    private static DateTime Earlier(DateTime left, DateTime right) => left <= right ? left : right;

    /// <summary>
    /// Guards every read and payment operation; other roles and anonymous contexts get
    /// UnauthorizedAccessException.
    /// </summary>
    private void EnsureFinanceAccess()
    {
        // Admins and the Receptionist role may read and record payments; changes to fee plans require
        // an admin.
        if (_user.IsAdmin || _user.User?.Role == UserRole.Receptionist) return;
        throw new UnauthorizedAccessException("The current user cannot access finance data.");
    }

    /// <summary>
    /// Guards fee-plan changes, which only administrators may make.
    /// </summary>
    private void EnsureFinanceAdministration()
    {
        if (_user.IsAdmin) return;
        throw new UnauthorizedAccessException("Only administrators can manage fee plans.");
    }

    /// <summary>
    /// Writes a structured Serilog entry. The user name falls back to system and the role to
    /// Unknown when no user is set.
    /// </summary>
    private void Audit(string action, int subjectId, int? studentId = null)
        => Log.Information(
            "AUDIT {Action} User={User} Role={Role} SubjectId={SubjectId} StudentId={StudentId}",
            action, _user.User?.Username ?? "system", _user.User?.Role.ToString() ?? "Unknown",
            subjectId, studentId);
}

#pragma warning disable SA1649

/// <summary>
/// Per-student totals in one currency. PaidAmount holds the amount allocated to due charges, and
/// CreditAmount holds cash not yet allocated.
/// </summary>
public sealed record StudentFinanceSummary(
    Student Student,
    decimal ExpectedAmount,
    decimal PaidAmount,
    decimal Balance,
    decimal CreditAmount,
    string ClassNames,
    CurrencyCode Currency);

public sealed record PaymentRecord(
    Payment Payment,
    string StudentName,
    string PurposeText,
    string MethodText,
    string PaidAtText);

/// <summary>
/// Per-plan position for a student. StandardAmount is the plan's amount per period,
/// OutstandingAmount is unpaid billed charges, and CreditAmount is plan cash not yet allocated,
/// floored at zero.
/// </summary>
public sealed record StudentPaymentPlanBalance(
    int FeeStructureId,
    string PlanName,
    string ClassName,
    BillingFrequency Frequency,
    PaymentPurpose Purpose,
    CurrencyCode Currency,
    decimal StandardAmount,
    decimal OutstandingAmount,
    decimal CreditAmount,
    bool IsActive,
    bool IsClassDefault);
#pragma warning restore SA1649
