// Stand-in for the cloud API's customer credit and wallet routes: balances, invoices and statements are worked out from the stored entries.
using System.Globalization;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

/// <summary>A customer given credit, with what they follow of their own rather than the shop's defaults.</summary>
public sealed class StoredCreditAccount
{
    public string CustomerId { get; init; } = "";
    public string Status { get; set; } = "Active";
    public string? StatusReason { get; set; }
    public bool CreditEnabled { get; set; } = true;
    public decimal? OwnLimit { get; set; }
    public int? OwnTerms { get; set; }
    public int? OwnGrace { get; set; }
    public bool? RemindersEnabled { get; set; }
    public string PreferredChannel { get; set; } = "";
    public string? WhatsAppNumber { get; set; }
    public string? Email { get; set; }
    public bool WhatsAppOptIn { get; set; }
    public string? Notes { get; set; }
}

/// <summary>One line of a customer's account; a payment names the invoices it paid, a reversal the entry it undid.</summary>
public sealed class StoredCreditEntry
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string CustomerId { get; init; } = "";
    public string Type { get; init; } = "";
    public string Reference { get; init; } = "";
    public DateTime PostedAt { get; init; } = DateTime.UtcNow;
    public decimal Debit { get; init; }
    public decimal Credit { get; init; }
    public string? PaymentMethod { get; init; }
    public Dictionary<string, decimal> Paid { get; init; } = [];
    public string? ReversesId { get; init; }
    public string? OperationId { get; init; }
}

public sealed record StoredCreditInvoice(string Id, string Number, string CustomerId, string? TransactionNumber, DateTime IssuedAt, decimal Amount)
{
    public DateTime? CancelledAt { get; set; }
}

public sealed record StoredCreditChange(DateTime At, string CustomerId, string What, string? From, string? To, string By, string? Reason);

public static class CreditRoutes
{
    public static readonly string[] Permissions =
    [
        "credit.view", "credit.payment.record", "credit.payment.reverse", "credit.limit.edit", "credit.status", "credit.adjust",
        "credit.invoice.cancel", "credit.statement.send", "credit.reminder.send", "credit.dashboard", "credit.audit", "credit.settings",
    ];

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/credit/{shopId}/summaries", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.CreditAccounts.Select(a => Summary(s, a.CustomerId)!).ToList())));
        api.MapGet("/credit/{shopId}/customers/{customerId}", (string shopId, string customerId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Summary(s, customerId) is { } summary ? Api.Ok(summary) : Api.NotFound("Customer")));
        api.MapGet("/credit/{shopId}/customers/{customerId}/wallet", (string shopId, string customerId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Wallet(s, customerId) is { } wallet ? Api.Ok(wallet) : Api.NotFound("Customer")));
        api.MapPost("/credit/{shopId}/customers/{customerId}/give", (string shopId, string customerId, GiveCreditRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (Summary(s, customerId) is null) return Api.NotFound("Customer");
            if (!IsManager(ctx, s.Id, req.ManagerPin)) return Api.Fail("A manager's PIN is needed.", StatusCodes.Status403Forbidden);
            var account = Account(s, customerId, ctx.User().FullName, "Credit given at the till");
            account.Status = "Active";
            account.CreditEnabled = true;
            return Api.Ok(Summary(s, customerId)!);
        }));
        api.MapGet("/credit/{shopId}/permissions", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, _ =>
            Api.Ok(ctx.User().Role is "Owner" or "Manager" or "Operator" ? [.. Permissions] : new List<string> { "credit.view", "credit.payment.record" })));
        api.MapGet("/credit/{shopId}/customers/{customerId}/account", (string shopId, string customerId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Summary(s, customerId) is not { } summary ? Api.NotFound("Customer") : Api.Ok(new CreditAccountDetailDto
            {
                Summary = summary,
                Invoices = Invoices(s, customerId).OrderByDescending(i => i.IssuedAt).ToList(),
                Notifications = s.CreditMessages.Where(m => m.CustomerId == customerId).Select(m => m.Note).OrderByDescending(n => n.CreatedAt).ToList(),
            })));
        api.MapPut("/credit/{shopId}/customers/{customerId}/account", (string shopId, string customerId, UpdateCreditAccountRequest req, HttpContext ctx) =>
            Managed(ctx, shopId, customerId, false, (s, user) => Update(s, customerId, req, user)));
        api.MapPost("/credit/{shopId}/customers/{customerId}/status", (string shopId, string customerId, SetCreditStatusRequest req, HttpContext ctx) =>
            Managed(ctx, shopId, customerId, true, (s, user) =>
            {
                if (req.Status is not ("Active" or "Suspended" or "Blocked")) return "Choose Active, Suspended or Blocked.";
                if (req.Status != "Active" && string.IsNullOrWhiteSpace(req.Reason)) return "Say why.";
                var account = s.CreditAccounts.First(a => a.CustomerId == customerId);
                Change(s, customerId, "Status", account.Status, req.Status, user, req.Reason);
                account.Status = req.Status;
                account.StatusReason = req.Status == "Active" ? null : req.Reason!.Trim();
                return null;
            }));
        api.MapPost("/credit/{shopId}/customers/{customerId}/adjust", (string shopId, string customerId, AdjustCreditRequest req, HttpContext ctx) =>
            Managed(ctx, shopId, customerId, true, (s, user) =>
            {
                if (req.Amount == 0) return "An adjustment needs an amount.";
                if (string.IsNullOrWhiteSpace(req.Reason)) return "Say why.";
                s.CreditEntries.Add(new StoredCreditEntry
                {
                    CustomerId = customerId, Type = "Adjustment", Reference = Next(s, "ADJ", "Adjustment"),
                    Debit = Math.Max(0, req.Amount), Credit = Math.Max(0, -req.Amount),
                });
                Change(s, customerId, "Adjustment", null, Money(req.Amount), user, req.Reason);
                return null;
            }));
        api.MapPost("/credit/{shopId}/invoices/{invoiceId}/cancel", (string shopId, string invoiceId, CreditReasonRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.CreditInvoices.FirstOrDefault(i => i.Id == invoiceId) is not { } invoice) return Api.NotFound("Invoice");
            if (!IsManager(ctx, s.Id, null)) return Api.Fail("Only an owner or manager can do that.", StatusCodes.Status403Forbidden);
            if (invoice.CancelledAt is not null) return Api.Fail($"{invoice.Number} is already cancelled.", StatusCodes.Status409Conflict);
            if (string.IsNullOrWhiteSpace(req.Reason)) return Api.Fail("Say why.");
            invoice.CancelledAt = DateTime.UtcNow;
            s.CreditEntries.Add(new StoredCreditEntry { CustomerId = invoice.CustomerId, Type = "InvoiceCancellation", Reference = invoice.Number, Credit = invoice.Amount });
            Change(s, invoice.CustomerId, "Invoice cancelled", invoice.Number, null, ctx.User().FullName, req.Reason);
            return Api.Ok(Summary(s, invoice.CustomerId)!);
        }));
        api.MapPost("/credit/{shopId}/customers/{customerId}/payments", (string shopId, string customerId, RecordCreditPaymentRequest req, HttpContext ctx) =>
            Api.WithShop(ctx, shopId, s =>
            {
                if (Summary(s, customerId) is not { } summary) return Api.NotFound("Customer");
                if (s.CreditEntries.FirstOrDefault(e => e.OperationId == req.OperationId) is { } done)
                    return Api.Ok(new CreditPaymentResultDto { Reference = done.Reference, BalanceAfter = summary.Balance });
                if (!summary.HasAccount) return Api.Fail($"{summary.CustomerName} has no credit account.");
                if (req.Amount <= 0) return Api.Fail("A payment needs an amount above zero.");
                if (string.IsNullOrWhiteSpace(req.Method)) return Api.Fail("Say how it was paid.");
                var day = req.PaidAtLocal?.ToDateTime(new TimeOnly(12, 0), DateTimeKind.Local).ToUniversalTime();
                if (day > DateTime.UtcNow) return Api.Fail("A payment can't be dated in the future.");
                var entry = Pay(s, customerId, req.Amount, req.Method, req.Reference, req.InvoiceIds, req.OperationId, day);
                return Api.Ok(new CreditPaymentResultDto { Reference = entry.Reference, BalanceAfter = Summary(s, customerId)!.Balance });
            }));
        api.MapPost("/credit/{shopId}/payments/{entryId}/reverse", (string shopId, string entryId, CreditReasonRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.CreditEntries.FirstOrDefault(e => e.Id == entryId && e.Type == "Payment") is not { } payment) return Api.NotFound("Payment");
            if (!IsManager(ctx, s.Id, null)) return Api.Fail("Only an owner or manager can do that.", StatusCodes.Status403Forbidden);
            if (s.CreditEntries.Any(e => e.ReversesId == entryId)) return Api.Fail($"{payment.Reference} is already reversed.", StatusCodes.Status409Conflict);
            if (string.IsNullOrWhiteSpace(req.Reason)) return Api.Fail("Say why.");
            s.CreditEntries.Add(new StoredCreditEntry
            {
                CustomerId = payment.CustomerId, Type = "PaymentReversal", Reference = payment.Reference, Debit = payment.Credit, ReversesId = payment.Id,
            });
            Change(s, payment.CustomerId, "Payment reversed", payment.Reference, Money(payment.Credit), ctx.User().FullName, req.Reason);
            return Api.Ok(Summary(s, payment.CustomerId)!);
        }));
        api.MapGet("/credit/{shopId}/customers/{customerId}/statement", (string shopId, string customerId, DateTime? start, DateTime? end, HttpContext ctx) =>
            Api.WithShop(ctx, shopId, s => Summary(s, customerId) is null ? Api.NotFound("Customer") : Api.Ok(Statement(s, customerId, start, end))));
        api.MapGet("/credit/{shopId}/customers/{customerId}/statement/file", (string shopId, string customerId, DateTime? start, DateTime? end, bool csv, HttpContext ctx) =>
            Api.WithShop(ctx, shopId, s =>
            {
                if (Summary(s, customerId) is not { } summary) return Api.NotFound("Customer");
                var t = Statement(s, customerId, start, end);
                string[] columns = ["Date", "Reference", "Type", "Debit", "Credit", "Balance"];
                var rows = t.Rows.Select(r => new List<string> { Day(r.PostedAt), r.Reference, r.Type, Money(r.Debit), Money(r.Credit), Money(r.Balance) }).ToList();
                return csv
                    ? Results.File(CreditReportRoutes.Csv([.. columns], rows), "text/csv", "statement.csv")
                    : Results.File(ReceiptRoutes.Pdf(
                    [
                        s.Name, $"Statement: {summary.CustomerName}", $"Opening {Money(t.OpeningBalance)}", "",
                        .. rows.Select(r => string.Join("  ", r)), "", $"Closing balance {Money(t.ClosingBalance)}",
                    ]), "application/pdf", "statement.pdf");
            }));
        api.MapPost("/credit/{shopId}/customers/{customerId}/statement/send", (string shopId, string customerId, SendCreditMessageRequest req, HttpContext ctx) =>
            Api.WithShop(ctx, shopId, s => Summary(s, customerId) is not { HasAccount: true } summary ? Api.NotFound("Credit account")
                : Api.Ok(Send(s, summary, "statement", req.Channel, ctx.User().FullName,
                    $"Statement for {summary.CustomerName}: balance {s.Locale.CurrencySymbol}{Money(Statement(s, customerId, req.Start, req.End).ClosingBalance)}."))));
        api.MapPost("/credit/{shopId}/customers/{customerId}/reminder", (string shopId, string customerId, SendCreditMessageRequest req, HttpContext ctx) =>
            Api.WithShop(ctx, shopId, s =>
            {
                if (Summary(s, customerId) is not { HasAccount: true } summary) return Api.NotFound("Credit account");
                if (summary.Outstanding <= 0) return Api.Fail($"{summary.CustomerName} owes nothing.");
                var type = summary.OverdueAmount > 0 ? "overdue" : summary.NextDueDate == DateTime.Today ? "due_today" : "upcoming";
                return Api.Ok(Send(s, summary, type, req.Channel, ctx.User().FullName,
                    $"{summary.CustomerName} owes {s.Locale.CurrencySymbol}{Money(summary.Outstanding)}" + (summary.OverdueAmount > 0 ? $", {s.Locale.CurrencySymbol}{Money(summary.OverdueAmount)} of it overdue." : ".")));
            }));
        api.MapPost("/credit/{shopId}/customers/{customerId}/receive", (string shopId, string customerId, ReceivePaymentRequest req, HttpContext ctx) =>
            Api.WithShop(ctx, shopId, s => Receive(s, customerId, req)));
        api.MapPost("/credit/{shopId}/wallet/{entryId}/reverse", (string shopId, string entryId, ReverseWalletTopUpRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var found = s.WalletEntries.FirstOrDefault(w => w.Entry.Id == entryId && w.Entry.Type == "TopUp");
            if (found.Entry is not { } topUp) return Api.NotFound("Top-up");
            if (!IsManager(ctx, s.Id, null)) return Api.Fail("Only an owner or manager can do that.", StatusCodes.Status403Forbidden);
            if (topUp.ReversedByEntryId is not null) return Api.Fail("That top-up is already reversed.", StatusCodes.Status409Conflict);
            if (WalletBalance(s, found.CustomerId) < topUp.Amount) return Api.Fail("The money has been spent: the wallet holds less than the top-up.");
            topUp.ReversedByEntryId = AddWallet(s, found.CustomerId, "Reversal", -topUp.Amount, topUp.Method, null, req.Notes, null).Id;
            return Api.Ok(Wallet(s, found.CustomerId)!);
        }));
        CreditReportRoutes.Map(api);
    }

    /// <summary>The shop's credit rules; credit is on where the shop has the credit module.</summary>
    public static CreditSettingsDto Settings(ShopData s)
    {
        s.CreditSettings.Enabled = s.Modules.Contains("credit");
        return s.CreditSettings;
    }

    /// <summary>The customer's credit position, worked out from the account's entries and invoices; null for an unknown customer.</summary>
    public static CreditSummaryDto? Summary(ShopData s, string customerId)
    {
        if (s.Customers.FirstOrDefault(c => c.Id == customerId) is not { } customer) return null;
        var account = s.CreditAccounts.FirstOrDefault(a => a.CustomerId == customerId);
        var set = s.CreditSettings;
        var balance = s.CreditEntries.Where(e => e.CustomerId == customerId).Sum(e => e.Debit - e.Credit);
        var invoices = Invoices(s, customerId).Where(i => i.State == "Open").ToList();
        var overdue = invoices.Where(i => i.Status == "Overdue").ToList();
        var next = invoices.Where(i => i.Status != "Overdue").OrderBy(i => i.DueDate).FirstOrDefault();
        var c = new CreditSummaryDto
        {
            CustomerId = customerId, CustomerName = CustomerRoutes.Name(customer), Balance = balance, Outstanding = balance,
            CreditBalance = Math.Max(0, -balance), Status = account?.Status ?? "None", StatusReason = account?.StatusReason, HasAccount = account is not null,
            CreditEnabled = account?.CreditEnabled ?? false, ShopCreditEnabled = s.Modules.Contains("credit"),
            CreditLimit = account?.OwnLimit ?? set.DefaultCreditLimit, UsesDefaultLimit = account?.OwnLimit is null,
            TermsDays = account?.OwnTerms ?? set.DefaultTermsDays, UsesDefaultTerms = account?.OwnTerms is null, GraceDays = account?.OwnGrace ?? set.DefaultGraceDays, UsesDefaultGrace = account?.OwnGrace is null,
            OverLimitPolicy = set.OverLimitPolicy, WarningThresholdPercent = set.WarningThresholdPercent,
            OverdueAmount = overdue.Sum(i => i.Outstanding), OldestUnpaidInvoice = invoices.MinBy(i => i.IssuedAt)?.Number,
            OldestUnpaidDate = invoices.MinBy(i => i.IssuedAt)?.IssuedAt, NextDueDate = next?.DueDate,
            NextDueAmount = next is null ? 0 : invoices.Where(i => i.DueDate == next.DueDate).Sum(i => i.Outstanding), Ageing = Ageing(invoices, balance),
            RemindersEnabled = account?.RemindersEnabled ?? set.Reminders.Enabled,
            Channel = account?.PreferredChannel is { Length: > 0 } own ? own : set.Reminders.Channel,
            UsesDefaultChannel = account?.PreferredChannel is not { Length: > 0 },
            WhatsAppOptIn = account?.WhatsAppOptIn ?? false, WhatsAppNumber = account?.WhatsAppNumber ?? customer.Phone,
            Email = account?.Email ?? customer.Email, Notes = account?.Notes,
        };
        c.TermsText = c.TermsDays == 0 ? "Due immediately" : $"{c.TermsDays} days";
        c.Available = Math.Max(0, c.CreditLimit - balance);
        c.LimitLevel = balance > c.CreditLimit ? "OverLimit" : balance > 0 && balance == c.CreditLimit ? "AtLimit"
            : balance > 0 && balance * 100 >= c.CreditLimit * c.WarningThresholdPercent ? "Approaching" : "Ok";
        c.Warning = c.LimitLevel switch
        {
            "OverLimit" => $"{Money(balance - c.CreditLimit)} over the credit limit.",
            "AtLimit" => "At the credit limit: nothing more on account until they pay.",
            "Approaching" => $"Near the credit limit: {Money(c.Available)} left.",
            _ => null,
        };
        c.CanBuyOnCredit = c.Status == "Active" && c.CreditEnabled && c.ShopCreditEnabled;
        c.CannotBuyReason = c.CanBuyOnCredit ? null
            : c.Status == "None" ? "No credit given yet"
            : !c.ShopCreditEnabled ? "Credit isn't switched on for this shop."
            : c.Status != "Active" ? $"The account is {c.Status.ToLowerInvariant()}."
            : "Credit is off for this customer.";
        return c;
    }

    /// <summary>The customer's invoices with what has been paid on each (payments not reversed) and how late they are.</summary>
    public static List<CreditInvoiceDto> Invoices(ShopData s, string customerId)
    {
        var account = s.CreditAccounts.FirstOrDefault(a => a.CustomerId == customerId);
        var terms = account?.OwnTerms ?? s.CreditSettings.DefaultTermsDays;
        var grace = account?.OwnGrace ?? s.CreditSettings.DefaultGraceDays;
        var payments = s.CreditEntries.Where(e => e.CustomerId == customerId && e.Type == "Payment" && !s.CreditEntries.Any(r => r.ReversesId == e.Id)).ToList();
        return s.CreditInvoices.Where(i => i.CustomerId == customerId).Select(i =>
        {
            var paid = payments.Sum(p => p.Paid.GetValueOrDefault(i.Id));
            var due = i.IssuedAt.ToLocalTime().Date.AddDays(terms);
            var late = (DateTime.Today - due).Days;
            var outstanding = i.CancelledAt is null ? i.Amount - paid : 0;
            return new CreditInvoiceDto
            {
                Id = i.Id, Number = i.Number, TransactionNumber = i.TransactionNumber, IssuedAt = i.IssuedAt, DueDate = due, Amount = i.Amount,
                AmountPaid = paid, Outstanding = outstanding, DaysPastDue = late,
                State = i.CancelledAt is not null ? "Cancelled" : outstanding <= 0 ? "Paid" : "Open",
                Status = i.CancelledAt is not null ? "Cancelled" : outstanding <= 0 ? "Paid" : late > grace ? "Overdue" : late >= 0 ? "DueToday"
                    : late >= -3 ? "DueSoon" : paid > 0 ? "PartiallyPaid" : "Current",
            };
        }).ToList();
    }

    /// <summary>What open invoices owe by how late they are: not yet due, 1–7, 8–30, 31–60, 61–90 and over 90 days; the rest of the
    /// balance summed from the entries (adjustments, credit not yet on an invoice) is current.</summary>
    public static decimal[] Ageing(IEnumerable<CreditInvoiceDto> open, decimal balance)
    {
        var buckets = new decimal[6];
        foreach (var i in open.Where(i => i.Outstanding > 0))
            buckets[i.DaysPastDue <= 0 ? 0 : i.DaysPastDue <= 7 ? 1 : i.DaysPastDue <= 30 ? 2 : i.DaysPastDue <= 60 ? 3 : i.DaysPastDue <= 90 ? 4 : 5] += i.Outstanding;
        buckets[0] += balance - buckets.Sum();
        return buckets;
    }

    /// <summary>The account's lines from <paramref name="start"/> up to <paramref name="end"/>, with the balance after each.</summary>
    public static CreditStatementDto Statement(ShopData s, string customerId, DateTime? start, DateTime? end)
    {
        var all = s.CreditEntries.Where(e => e.CustomerId == customerId).OrderBy(e => e.PostedAt).ToList();
        var opening = all.Where(e => e.PostedAt < start).Sum(e => e.Debit - e.Credit);
        var running = opening;
        var rows = all.Where(e => (start is null || e.PostedAt >= start) && (end is null || e.PostedAt < end)).Select(e => new CreditEntryDto
        {
            Id = e.Id, PostedAt = e.PostedAt, Reference = e.Reference, Type = e.Type, PaymentMethod = e.PaymentMethod, Debit = e.Debit, Credit = e.Credit,
            Balance = running += e.Debit - e.Credit, Reversed = all.Any(r => r.ReversesId == e.Id),
        }).ToList();
        return new CreditStatementDto
        {
            OpeningBalance = opening, TotalDebits = rows.Sum(r => r.Debit), TotalCredits = rows.Sum(r => r.Credit), ClosingBalance = running, Rows = rows,
        };
    }

    /// <summary>A sale on account: its invoice, due after the customer's terms, and the charge on the account.</summary>
    public static void Charge(ShopData s, string customerId, string transactionNumber, decimal amount)
    {
        var invoice = new StoredCreditInvoice(Guid.NewGuid().ToString("N"), Next(s, "INV", "CreditSale"), customerId, transactionNumber, DateTime.UtcNow, amount);
        s.CreditInvoices.Add(invoice);
        s.CreditEntries.Add(new StoredCreditEntry { CustomerId = customerId, Type = "CreditSale", Reference = invoice.Number, Debit = amount });
    }

    /// <summary>A payment on the account, spread over the invoices named (else the oldest due first); what is left over stays as credit.</summary>
    public static StoredCreditEntry Pay(ShopData s, string customerId, decimal amount, string method, string? reference, List<string>? invoiceIds, string? operationId, DateTime? at)
    {
        var open = Invoices(s, customerId).Where(i => i.State == "Open").ToList();
        var order = invoiceIds is { Count: > 0 } ? invoiceIds.Select(id => open.FirstOrDefault(i => i.Id == id)).OfType<CreditInvoiceDto>() : open.OrderBy(i => i.DueDate);
        var left = amount;
        var paid = new Dictionary<string, decimal>();
        foreach (var i in order.TakeWhile(_ => left > 0))
        {
            paid[i.Id] = Math.Min(left, i.Outstanding);
            left -= paid[i.Id];
        }
        var entry = new StoredCreditEntry
        {
            CustomerId = customerId, Type = "Payment", Reference = reference ?? Next(s, "PAY", "Payment"), PostedAt = at ?? DateTime.UtcNow,
            Credit = amount, PaymentMethod = method, Paid = paid, OperationId = operationId,
        };
        s.CreditEntries.Add(entry);
        return entry;
    }

    /// <summary>Money from the customer: on the invoices named, the rest into the wallet.</summary>
    private static IResult Receive(ShopData s, string customerId, ReceivePaymentRequest req)
    {
        if (Summary(s, customerId) is not { } before) return Api.NotFound("Customer");
        var wallet = WalletBalance(s, customerId);
        if (s.WalletEntries.Any(w => w.OperationId == req.OperationId) || s.CreditEntries.Any(e => e.OperationId == req.OperationId))
            return Api.Ok(new SaleAccountSummaryDto { BalanceBefore = before.Balance, BalanceAfter = before.Balance, Available = before.Available, WalletAfter = wallet });
        if (req.Amount <= 0) return Api.Fail("The amount must be above zero.");
        if (string.IsNullOrWhiteSpace(req.Method)) return Api.Fail("Say how it was paid.");
        var owed = req.Allocations is { Count: > 0 } ids ? Invoices(s, customerId).Where(i => i.State == "Open" && ids.Contains(i.Id)).Sum(i => i.Outstanding) : 0;
        var toAccount = Math.Min(req.Amount, owed);
        if (req.Amount > toAccount && !s.CreditSettings.WalletEnabled) return Api.Fail("The shop doesn't keep wallets.");
        if (toAccount > 0) Pay(s, customerId, toAccount, req.Method, req.Reference, req.Allocations, req.OperationId, null);
        if (req.Amount > toAccount) AddWallet(s, customerId, "TopUp", req.Amount - toAccount, req.Method, null, req.Reference ?? req.AccountNote, req.OperationId);
        var after = Summary(s, customerId)!;
        return Api.Ok(new SaleAccountSummaryDto
        {
            BalanceBefore = before.Balance, PaidTowardsOldBalance = toAccount, BalanceAfter = after.Balance, Available = after.Available,
            ToWallet = req.Amount - toAccount, WalletAfter = WalletBalance(s, customerId),
        });
    }

    /// <summary>The customer's wallet: the sum of its entries, newest first with the balance after each.</summary>
    public static WalletViewDto? Wallet(ShopData s, string customerId) =>
        s.Customers.FirstOrDefault(c => c.Id == customerId) is not { } customer ? null : new WalletViewDto
        {
            CustomerId = customerId, CustomerName = customer.FirstName, Enabled = s.CreditSettings.WalletEnabled, Balance = WalletBalance(s, customerId),
            Entries = s.WalletEntries.Where(w => w.CustomerId == customerId).Select(w => w.Entry).OrderByDescending(e => e.PostedAt).ToList(),
        };

    public static decimal WalletBalance(ShopData s, string customerId) => s.WalletEntries.Where(w => w.CustomerId == customerId).Sum(w => w.Entry.Amount);

    /// <summary>Records a wallet movement; its balance after is the sum of the entries up to it.</summary>
    public static WalletEntryDto AddWallet(ShopData s, string customerId, string type, decimal amount, string? method, string? transactionNumber, string? notes, string? operationId)
    {
        var entry = new WalletEntryDto
        {
            Id = Guid.NewGuid().ToString("N"), Number = $"W{s.WalletEntries.Count + 1:00000}", Type = type, Method = method, Amount = amount,
            BalanceAfter = WalletBalance(s, customerId) + amount, PostedAt = DateTime.UtcNow, TransactionNumber = transactionNumber, Notes = notes,
        };
        s.WalletEntries.Add((customerId, operationId, entry));
        return entry;
    }

    /// <summary>Runs <paramref name="act"/> for an owner or manager on a customer (with an account where <paramref name="needsAccount"/>); its answer is the refusal or null.</summary>
    private static IResult Managed(HttpContext ctx, string shopId, string customerId, bool needsAccount, Func<ShopData, string, string?> act) => Api.WithShop(ctx, shopId, s =>
    {
        if (Summary(s, customerId) is not { } summary) return Api.NotFound("Customer");
        if (!IsManager(ctx, s.Id, null)) return Api.Fail("Only an owner or manager can do that.", StatusCodes.Status403Forbidden);
        if (needsAccount && !summary.HasAccount) return Api.Fail($"{summary.CustomerName} has no credit account.");
        return act(s, ctx.User().FullName) is { } refused ? Api.Fail(refused) : Api.Ok(Summary(s, customerId)!);
    });

    /// <summary>Applies the account settings sent; the first save gives the customer credit.</summary>
    private static string? Update(ShopData s, string customerId, UpdateCreditAccountRequest req, string user)
    {
        if (req.CreditLimit < 0) return "The credit limit can't be below zero.";
        if (req.TermsDays is < 0 or > 365) return "Terms run from 0 to 365 days.";
        if (req.GraceDays is < 0 or > 90) return "Grace runs from 0 to 90 days.";
        var account = Account(s, customerId, user, req.Reason);
        var limit = req.ClearCreditLimit ? null : req.CreditLimit ?? account.OwnLimit;
        if (limit != account.OwnLimit)
            Change(s, customerId, "Credit limit", Money(account.OwnLimit ?? s.CreditSettings.DefaultCreditLimit), Money(limit ?? s.CreditSettings.DefaultCreditLimit), user, req.Reason);
        if (req.CreditEnabled is { } on && on != account.CreditEnabled) Change(s, customerId, "Buying on account", Yes(account.CreditEnabled), Yes(on), user, req.Reason);
        account.OwnLimit = limit;
        account.OwnTerms = req.ClearTerms ? null : req.TermsDays ?? account.OwnTerms;
        account.OwnGrace = req.ClearGrace ? null : req.GraceDays ?? account.OwnGrace;
        account.CreditEnabled = req.CreditEnabled ?? account.CreditEnabled;
        account.RemindersEnabled = req.RemindersEnabled ?? account.RemindersEnabled;
        account.PreferredChannel = req.PreferredChannel ?? account.PreferredChannel;
        account.WhatsAppNumber = req.WhatsAppNumber ?? account.WhatsAppNumber;
        account.Email = req.Email ?? account.Email;
        account.WhatsAppOptIn = req.WhatsAppOptIn ?? account.WhatsAppOptIn;
        account.Notes = req.Notes ?? account.Notes;
        return null;
    }

    /// <summary>The customer's account, opened (active) when they have none.</summary>
    private static StoredCreditAccount Account(ShopData s, string customerId, string user, string? reason)
    {
        if (s.CreditAccounts.FirstOrDefault(a => a.CustomerId == customerId) is { } account) return account;
        account = new StoredCreditAccount { CustomerId = customerId };
        s.CreditAccounts.Add(account);
        Change(s, customerId, "Credit given", null, Money(s.CreditSettings.DefaultCreditLimit), user, reason);
        return account;
    }

    /// <summary>Sends a message about the account by the channel asked (the customer's usual one for none) and records each try.</summary>
    private static List<CreditNotificationDto> Send(ShopData s, CreditSummaryDto summary, string type, string? channel, string by, string message)
    {
        if (s.CreditMessages.Any(m => m.CustomerId == summary.CustomerId && m.Note.Type == type && m.Note.CreatedAt > DateTime.UtcNow.AddMinutes(-1))) return [];
        var ask = (string.IsNullOrEmpty(channel) ? summary.Channel : channel).ToLowerInvariant();
        var sent = new List<CreditNotificationDto>();
        foreach (var way in ask == "both" ? ["whatsapp", "email"] : new[] { ask == "whatsapp" ? "whatsapp" : "email" })
        {
            var note = new CreditNotificationDto
            {
                CreatedAt = DateTime.UtcNow, Type = type, Channel = way, Message = message, Manual = true, TriggeredBy = by,
                Recipient = way == "whatsapp" ? summary.WhatsAppNumber : summary.Email,
            };
            (note.Status, note.Error) = way == "whatsapp"
                ? summary.WhatsAppOptIn ? ("Failed", "The shop's WhatsApp isn't connected.") : ("Skipped", "No WhatsApp consent.")
                : string.IsNullOrWhiteSpace(note.Recipient) ? ("Skipped", "No email address.") : ("Sent", null);
            if (note.Status == "Sent") s.Deliveries.Add(new Delivery(null, "email", note.Recipient!, note.CreatedAt));
            s.CreditMessages.Add((summary.CustomerId, note));
            sent.Add(note);
        }
        return sent;
    }

    private static void Change(ShopData s, string customerId, string what, string? from, string? to, string by, string? reason) =>
        s.CreditChanges.Add(new StoredCreditChange(DateTime.UtcNow, customerId, what, from, to, by, string.IsNullOrWhiteSpace(reason) ? null : reason.Trim()));

    /// <summary>The next number in the shop's series of <paramref name="type"/> entries.</summary>
    private static string Next(ShopData s, string prefix, string type) => $"{prefix}-{s.CreditEntries.Count(e => e.Type == type) + 1:0000}";

    public static string Money(decimal? v) => v?.ToString("0.00", CultureInfo.InvariantCulture) ?? "";

    public static string Day(DateTime utc) => utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    private static string Yes(bool on) => on ? "On" : "Off";

    /// <summary>Whether the caller is an owner or manager, or sent the PIN of one of the shop's.</summary>
    public static bool IsManager(HttpContext ctx, string shopId, string? pin)
    {
        if (ctx.User().Role is "Owner" or "Manager" or "Operator") return true;
        if (string.IsNullOrWhiteSpace(pin)) return false;
        var hash = Store.Hash(shopId + "|" + pin);
        return ctx.RequestServices.GetRequiredService<Store>().Users
            .Any(u => u.ShopId == shopId && u.IsActive && u.Role is ("Owner" or "Manager") && u.PinHash == hash);
    }
}
