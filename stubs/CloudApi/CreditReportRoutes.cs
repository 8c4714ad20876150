// Stand-in for the cloud API's credit dashboard, account list and reports: every figure is summed from the stored accounts, entries and messages.
using System.Text;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class CreditReportRoutes
{
    private static readonly Dictionary<string, string> Titles = new()
    {
        ["daily-sheet"] = "Daily account sheet", ["outstanding"] = "Customer outstanding balances", ["overdue"] = "Overdue accounts",
        ["ageing"] = "Ageing", ["over-limit"] = "Customers over their credit limit", ["credit-sales"] = "Credit sales",
        ["payments"] = "Customer payments", ["limit-changes"] = "Credit limit changes", ["approvals"] = "Credit approvals",
        ["reminders"] = "Payment reminder history", ["audit"] = "Credit audit trail",
    };

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/credit/{shopId}/dashboard", (string shopId, DateTime since, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(Dashboard(s, since))));
        api.MapGet("/credit/{shopId}/accounts", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(Accounts(s).Select(a => new CreditAccountRowDto
        {
            CustomerId = a.CustomerId, CustomerName = a.CustomerName, Phone = s.Customers.First(c => c.Id == a.CustomerId).Phone, Balance = a.Balance,
            CreditLimit = a.CreditLimit, Available = a.Available, Overdue = a.OverdueAmount, NextDueDate = a.NextDueDate, LimitLevel = a.LimitLevel,
            Status = a.Status, CreditEnabled = a.CreditEnabled, Ageing = a.Ageing,
            MaxDaysOverdue = CreditRoutes.Invoices(s, a.CustomerId).Where(i => i.Status == "Overdue").Select(i => i.DaysPastDue).DefaultIfEmpty(0).Max(),
        }).ToList())));
        api.MapGet("/credit/{shopId}/reports/{kind}", (string shopId, string kind, DateTime? from, DateTime? to, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Report(s, kind, from, to) is { } report ? Api.Ok(report) : Api.NotFound("Report")));
        api.MapGet("/credit/{shopId}/reports/{kind}/csv", (string shopId, string kind, DateTime? from, DateTime? to, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Report(s, kind, from, to) is { } report ? Results.File(Csv(report.Columns, report.Rows), "text/csv", $"credit-{kind}.csv") : Api.NotFound("Report")));
    }

    private static List<CreditSummaryDto> Accounts(ShopData s) => s.CreditAccounts.Select(a => CreditRoutes.Summary(s, a.CustomerId)!).ToList();

    private static IEnumerable<(StoredCreditEntry Entry, string Name)> Entries(ShopData s, string type, DateTime? from, DateTime? to) =>
        s.CreditEntries.Where(e => e.Type == type && (from is null || e.PostedAt >= from) && (to is null || e.PostedAt < to))
            .OrderByDescending(e => e.PostedAt).Select(e => (e, Name(s, e.CustomerId)));

    private static string Name(ShopData s, string customerId) => s.Customers.FirstOrDefault(c => c.Id == customerId) is { } c ? CustomerRoutes.Name(c) : customerId;

    private static bool Reversed(ShopData s, StoredCreditEntry e) => s.CreditEntries.Any(r => r.ReversesId == e.Id);

    public static CreditDashboardDto Dashboard(ShopData s, DateTime since)
    {
        var accounts = Accounts(s);
        var open = accounts.SelectMany(a => CreditRoutes.Invoices(s, a.CustomerId)).Where(i => i.State == "Open").ToList();
        decimal Late(int days) => open.Where(i => i.Status == "Overdue" && i.DaysPastDue >= days).Sum(i => i.Outstanding);
        CreditEntryRowDto Row((StoredCreditEntry Entry, string Name) e) => new()
        {
            CustomerId = e.Entry.CustomerId, CustomerName = e.Name, Amount = e.Entry.Debit + e.Entry.Credit, Reversed = Reversed(s, e.Entry),
        };
        return new CreditDashboardDto
        {
            AccountsWithBalance = accounts.Count(a => a.Balance > 0), TotalOutstanding = accounts.Where(a => a.Balance > 0).Sum(a => a.Balance),
            TotalOverdue = accounts.Sum(a => a.OverdueAmount), DueToday = open.Where(i => i.DueDate == DateTime.Today).Sum(i => i.Outstanding),
            DueThisWeek = open.Where(i => i.DueDate >= DateTime.Today && i.DueDate < DateTime.Today.AddDays(7)).Sum(i => i.Outstanding),
            PaymentsInPeriod = Entries(s, "Payment", since, null).Where(e => !Reversed(s, e.Entry)).Sum(e => e.Entry.Credit),
            CreditSalesInPeriod = Entries(s, "CreditSale", since, null).Sum(e => e.Entry.Debit), Ageing = Enumerable.Range(0, 6).Select(b => accounts.Where(a => a.Balance > 0).Sum(a => a.Ageing[b])).ToArray(),
            Overdue7Plus = Late(7), Overdue30Plus = Late(30), Overdue60Plus = Late(60), Overdue90Plus = Late(90),
            CustomersOverLimit = accounts.Count(a => a.LimitLevel == "OverLimit"), CustomersApproachingLimit = accounts.Count(a => a.LimitLevel is "Approaching" or "AtLimit"),
            CustomersSuspended = accounts.Count(a => a.Status is "Suspended" or "Blocked"),
            RecentPayments = Entries(s, "Payment", null, null).Take(5).Select(Row).ToList(),
            RecentCreditSales = Entries(s, "CreditSale", null, null).Take(5).Select(Row).ToList(),
        };
    }

    /// <summary>The report of <paramref name="kind"/> as strings; a report over a period reads the entries from <paramref name="from"/> up to <paramref name="to"/>.</summary>
    public static CreditReportDto? Report(ShopData s, string kind, DateTime? from, DateTime? to)
    {
        if (!Titles.TryGetValue(kind, out var title)) return null;
        static string M(decimal v) => CreditRoutes.Money(v);
        var accounts = Accounts(s);
        static (List<string>, List<List<string>>) R(List<string> columns, List<List<string>> rows) => (columns, rows);
        var (columns, rows) = kind switch
        {
            "daily-sheet" => R(["Customer", "Bought", "Paid", "Owing"], accounts.Select(a => new List<string>
                {
                    a.CustomerName, M(Entries(s, "CreditSale", from, to).Where(e => e.Entry.CustomerId == a.CustomerId).Sum(e => e.Entry.Debit)),
                    M(Entries(s, "Payment", from, to).Where(e => e.Entry.CustomerId == a.CustomerId).Sum(e => e.Entry.Credit)), M(a.Balance),
                }).Where(r => r[1] != "0.00" || r[2] != "0.00").ToList()),
            "outstanding" => R(["Customer", "Phone", "Balance", "Limit", "Available", "Overdue"], accounts.Where(a => a.Balance != 0).OrderByDescending(a => a.Balance)
                .Select(a => new List<string> { a.CustomerName, s.Customers.First(c => c.Id == a.CustomerId).Phone ?? "", M(a.Balance), M(a.CreditLimit), M(a.Available), M(a.OverdueAmount) }).ToList()),
            "overdue" => R(["Customer", "Overdue", "Oldest unpaid", "Since"], accounts.Where(a => a.OverdueAmount > 0).OrderByDescending(a => a.OverdueAmount)
                .Select(a => new List<string> { a.CustomerName, M(a.OverdueAmount), a.OldestUnpaidInvoice ?? "", a.OldestUnpaidDate is { } d ? CreditRoutes.Day(d) : "" }).ToList()),
            "ageing" => R(["Customer", .. CreditAgeing, "Total"], accounts.Where(a => a.Ageing.Any(v => v > 0))
                .Select(a => (List<string>)[a.CustomerName, .. a.Ageing.Select(M), M(a.Ageing.Sum())]).ToList()),
            "over-limit" => R(["Customer", "Balance", "Limit", "Over by"], accounts.Where(a => a.LimitLevel == "OverLimit")
                .Select(a => new List<string> { a.CustomerName, M(a.Balance), M(a.CreditLimit), M(a.Balance - a.CreditLimit) }).ToList()),
            "credit-sales" => R(["Date", "Invoice", "Customer", "Amount"], Entries(s, "CreditSale", from, to)
                .Select(e => new List<string> { CreditRoutes.Day(e.Entry.PostedAt), e.Entry.Reference, e.Name, M(e.Entry.Debit) }).ToList()),
            "payments" => R(["Date", "Reference", "Customer", "Method", "Amount", "Reversed"], Entries(s, "Payment", from, to)
                .Select(e => new List<string> { CreditRoutes.Day(e.Entry.PostedAt), e.Entry.Reference, e.Name, e.Entry.PaymentMethod ?? "", M(e.Entry.Credit), Reversed(s, e.Entry) ? "Yes" : "" }).ToList()),
            "limit-changes" => R(["Date", "Customer", "From", "To", "By", "Reason"], Changes(s, from, to).Where(c => c.What == "Credit limit")
                .Select(c => new List<string> { CreditRoutes.Day(c.At), Name(s, c.CustomerId), c.From ?? "", c.To ?? "", c.By, c.Reason ?? "" }).ToList()),
            "approvals" => R(["Date", "Customer", "Approved by", "Sale", "Over limit", "Reason"], new List<List<string>>()),
            "reminders" => R(["Date", "Customer", "Message", "Channel", "To", "Status"], s.CreditMessages
                .Where(m => (from is null || m.Note.CreatedAt >= from) && (to is null || m.Note.CreatedAt < to)).OrderByDescending(m => m.Note.CreatedAt)
                .Select(m => new List<string> { CreditRoutes.Day(m.Note.CreatedAt), Name(s, m.CustomerId), m.Note.Type, m.Note.Channel, m.Note.Recipient ?? "", m.Note.Status }).ToList()),
            _ => R(["Date", "Customer", "What", "From", "To", "By", "Reason"], Changes(s, from, to)
                .Select(c => new List<string> { CreditRoutes.Day(c.At), Name(s, c.CustomerId), c.What, c.From ?? "", c.To ?? "", c.By, c.Reason ?? "" }).ToList()),
        };
        if (kind is "daily-sheet" or "outstanding" or "credit-sales" or "payments" && rows.Count > 0)
            rows.Add(columns.Select((c, i) => i == 0 ? "TOTAL" : c is "Bought" or "Paid" or "Owing" or "Balance" or "Overdue" or "Amount"
                ? M(rows.Sum(r => decimal.Parse(r[i], System.Globalization.CultureInfo.InvariantCulture))) : "").ToList());
        return new CreditReportDto { Title = title, Columns = columns, Rows = rows };
    }

    private static readonly string[] CreditAgeing = ["Current", "1–7 days", "8–30 days", "31–60 days", "61–90 days", "90+ days"];

    private static IEnumerable<StoredCreditChange> Changes(ShopData s, DateTime? from, DateTime? to) =>
        s.CreditChanges.Where(c => (from is null || c.At >= from) && (to is null || c.At < to)).OrderByDescending(c => c.At);

    /// <summary>The rows as CSV, quoting what holds a comma or a quote.</summary>
    public static byte[] Csv(List<string> columns, List<List<string>> rows)
    {
        static string Cell(string v) => v.IndexOfAny([',', '"', '\n']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
        var text = new StringBuilder();
        foreach (var row in rows.Prepend(columns)) text.AppendLine(string.Join(",", row.Select(Cell)));
        return Encoding.UTF8.GetBytes(text.ToString());
    }
}
