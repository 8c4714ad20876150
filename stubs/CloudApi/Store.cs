// Stand-in for the cloud API's database: everything lives in memory, per shop, for the life of the process.
using System.Security.Cryptography;
using System.Text;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

/// <summary>A person who can sign in: a shop's staff, or the platform operator.</summary>
public sealed class StoredUser
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Username { get; set; } = "";
    public string? Email { get; set; }
    public string FullName { get; set; } = "";
    /// <summary>"Owner", "Manager", "Cashier"… or "Operator" for the platform.</summary>
    public string Role { get; set; } = "";
    public string? ShopId { get; set; }
    public string PasswordHash { get; set; } = "";
    public string? PinHash { get; set; }
    /// <summary>The number typed at the clocking kiosk.</summary>
    public string? EmployeeNumber { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>How the person is paid; null for someone the shop's payroll does not pay.</summary>
    public StoredPay? Pay { get; set; }
    // The platform console: the seeded operator owns the team; others get access by PlatformAccess.
    public bool PlatformAccess { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTime? LastLogin { get; set; }
    public string? Phone { get; set; }
    public bool IsPlatformAdmin => Role == "Operator" || PlatformAccess;
}

/// <summary>An employee's pay: an hourly rate for the hours they clock, and their recurring items.</summary>
public sealed class StoredPay
{
    public PayFrequency Frequency { get; set; } = PayFrequency.Monthly;
    public decimal HourlyRate { get; set; }
    /// <summary>The hours a day of paid leave pays.</summary>
    public decimal HoursPerDay { get; set; } = 8;
    public List<RecurringPayItemDto> Earnings { get; set; } = [];
    public List<RecurringPayItemDto> Deductions { get; set; } = [];
}

/// <summary>One shop and everything it holds.</summary>
public sealed class ShopData
{
    public string Id { get; init; } = "";
    public string Name { get; set; } = "";
    public string BusinessType { get; set; } = "Shop";
    public ShopLocaleDto Locale { get; set; } = new();
    /// <summary>The margin prices aim for where neither product nor category sets one.</summary>
    public decimal TargetMarginPercent { get; set; }
    public HashSet<string> Modules { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Module → the day its trial began; a module switched on and never paid runs as a trial.</summary>
    public Dictionary<string, DateTime> TrialStarted { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Modules marked paid (only a test's own call does that).</summary>
    public HashSet<string> Paid { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<ProductDto> Products { get; } = [];
    public List<CategoryDto> Categories { get; } = [];
    public List<TransactionDto> Transactions { get; } = [];
    /// <summary>The area's load-shedding slots: stage and daily start and end.</summary>
    public List<(int Stage, TimeSpan Start, TimeSpan End)> LoadShedding { get; } = [];
    public List<TabDto> Tabs { get; } = [];
    public List<KitchenOrderDto> KitchenOrders { get; } = [];
    public List<PurchaseOrderDto> PurchaseOrders { get; } = [];
    public List<GoodsReceivedNoteDto> Grns { get; } = [];
    public List<FinancialEventDto> FinancialEvents { get; } = [];
    public List<CustomerDto> Customers { get; } = [];
    public List<AuditLogDto> AuditLogs { get; } = [];
    public List<InventoryDto> Movements { get; } = [];
    public List<SupplierDto> Suppliers { get; } = [];
    public List<SupplierReturnDto> SupplierReturns { get; } = [];
    public List<StocktakeSessionDto> Stocktakes { get; } = [];
    public List<StoredSupplierPayment> SupplierPayments { get; } = [];
    public List<Delivery> Deliveries { get; } = [];
    public List<QrPaymentSessionDto> QrSessions { get; } = [];
    public List<StoredMoMo> MoMoSessions { get; } = [];
    public List<StoredCardPayment> CardPayments { get; } = [];
    public List<LeaveRequestDto> Leave { get; } = [];
    public List<LoanDto> Loans { get; } = [];
    public List<PayRunDto> PayRuns { get; } = [];
    public List<ApprovalDto> Approvals { get; } = [];
    public List<NoticeDto> Notices { get; } = [];
    public List<SmartDineOrderDto> DineOrders { get; } = [];
    public List<LaybyeContractDto> Laybyes { get; } = [];
    public List<belvaTo.Shared.Quotes.QuoteDto> Quotes { get; } = [];
    /// <summary>Each lay-bye's payments, the deposit first; a lay-bye's TotalPaid is their sum.</summary>
    public List<(string ContractId, decimal Amount, string Method, DateTime At)> LaybyePayments { get; } = [];
    public List<ShiftDto> Shifts { get; } = [];
    public List<TimeEntryDto> TimeEntries { get; } = [];
    /// <summary>Wrong PINs at the clocking kiosk, by employee number, in the current minute.</summary>
    public Dictionary<string, (int Count, DateTime Since)> KioskFailures { get; } = [];
    public List<CashDrawerDto> Drawers { get; } = [];
    public List<CashMovementDto> CashMovements { get; } = [];
    public List<(string SessionId, StockCountRequest Count)> StockCounts { get; } = [];
    /// <summary>Each till's latest screen, by register.</summary>
    public Dictionary<string, TillCartSnapshotDto> TillCarts { get; } = [];
    /// <summary>Offline changes pushed from devices that no typed list above takes.</summary>
    public List<SyncChangeDto> ChangeLog { get; } = [];
    public List<StoredSpecial> Specials { get; } = [];
    public List<StoredRecipe> Recipes { get; } = [];
    public List<ImportJobDto> ImportJobs { get; } = [];
    // Workforce and payroll: the shop's settings (made on first read), leave balance changes, the
    // selfies sent with WhatsApp clockings, each run's payslips, and supplier payout batches.
    public WorkforceSettingsDto? Workforce { get; set; }
    public List<(string EmployeeId, LeaveAdjustRequest Change, DateTime At)> LeaveAdjustments { get; } = [];
    public Dictionary<string, ClockPhotoDto> ClockPhotos { get; } = [];
    public List<PayslipDto> Payslips { get; } = [];
    /// <summary>Each payslip's loan repayment line, with the loan it repays.</summary>
    public Dictionary<PayLineDto, LoanDto> LoanLines { get; } = [];
    public List<SupplierPayoutBatchDto> SupplierPayouts { get; } = [];

    // Customers' credit, wallets and points: every balance is the sum of its entries.
    public CreditSettingsDto CreditSettings { get; set; } = new() { DefaultCreditLimit = 500, DefaultTermsDays = 30, WalletEnabled = true };
    public List<StoredCreditAccount> CreditAccounts { get; } = [];
    public List<StoredCreditEntry> CreditEntries { get; } = [];
    public List<StoredCreditInvoice> CreditInvoices { get; } = [];
    public List<(string CustomerId, CreditNotificationDto Note)> CreditMessages { get; } = [];
    /// <summary>Changes to credit accounts, for the limit-changes and audit reports.</summary>
    public List<StoredCreditChange> CreditChanges { get; } = [];
    public List<(string CustomerId, string? OperationId, WalletEntryDto Entry)> WalletEntries { get; } = [];
    public LoyaltyProgramDto LoyaltyProgram { get; } = new();
    public List<(string CustomerId, string Kind, LoyaltyHistoryItemDto Item)> PointsEntries { get; } = [];
    public List<LaundryOrderDto> LaundryOrders { get; } = [];
    // Expenses and the cash flow forecast.
    public List<ExpenseDto> Expenses { get; } = [];
    /// <summary>Slip photos by id, as uploaded.</summary>
    public Dictionary<string, byte[]> ReceiptPhotos { get; } = [];
    /// <summary>The fixed monthly costs as last saved.</summary>
    public UpdateFixedCostsRequest? FixedCosts { get; set; }
    /// <summary>The cash the owner gave when the forecast was last generated, and when.</summary>
    public (decimal Cash, DateTime At)? CashFlowStart { get; set; }

    // The platform's hold on the shop: standing, plan and term (a Free plan runs as a trial to
    // TrialEndsAt), limits the operator set over the plan's, modules kept on with no trial, and
    // the organisation whose branches it is one of.
    public string Status { get; set; } = "Active";
    public string? StatusReason { get; set; }
    public string Plan { get; set; } = "Free";
    public DateTime? TrialEndsAt { get; set; } = DateTime.UtcNow.AddDays(ShopRoutes.TrialDays);
    public DateTime? PaidUntil { get; set; }
    public int? TransactionLimit { get; set; }
    public int? UserLimit { get; set; }
    public int? ProductLimit { get; set; }
    public decimal? MonthlyFee { get; set; }
    public HashSet<string> KeptModules { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string? OrganisationId { get; set; }
    public List<(DateTime At, string Who, string What)> History { get; } = [];
    // Laundry: the services it prices orders by, the operations done (a repeat answers the same order), and which stages message the customer.
    public List<LaundryServiceDto> LaundryServices { get; } = [];
    public Dictionary<string, string> LaundryOperations { get; } = [];
    public List<string> LaundryNotifyOn { get; set; } = ["Ready"];
    public string? LaundryTemplate { get; set; }

    // Hire: the equipment, the bookings (their totals follow from lines, charges and payments),
    // venues, rent-to-own agreements, materials, the settings and the places an address search finds.
    public List<HireAssetDto> HireAssets { get; } = [];
    public List<HireBookingDto> HireBookings { get; } = [];
    public List<(HirePlacementDto Placement, DateOnly Start)> HirePlacements { get; } = [];
    public List<HireAgreementDto> HireAgreements { get; } = [];
    public List<HireMaterialDto> HireMaterials { get; } = [];
    public HireSettingsDto HireSettings { get; } = new();
    public List<PlaceFoundDto> Places { get; } = [];
}

/// <summary>An issued sign-in: the access token the calls carry and the refresh token that renews it.</summary>
public sealed record Session(string UserId, string AccessToken, string RefreshToken, DateTime ExpiresAt);

public sealed class Store
{
    public static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);

    public object Gate { get; } = new();
    public List<StoredUser> Users { get; } = [];
    public Dictionary<string, ShopData> Shops { get; } = [];
    public List<Session> Sessions { get; } = [];
    public List<PasswordHelpRequestDto> PasswordHelp { get; } = [];

    public static string Hash(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    public static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Loads the operator, the shops and their people that appsettings.json names.</summary>
    public void Seed(IConfiguration seed)
    {
        var op = seed.GetSection("Operator");
        if (op.Exists())
            Users.Add(new StoredUser { Username = op["Username"]!, FullName = op["FullName"] ?? "", Role = "Operator", PasswordHash = Hash(op["Password"]!) });
        foreach (var s in seed.GetSection("Shops").GetChildren())
        {
            var shop = new ShopData
            {
                Id = s["Id"]!,
                Name = s["Name"] ?? "",
                BusinessType = s["BusinessType"] ?? "Shop",
                OrganisationId = s["OrganisationId"],
                TargetMarginPercent = decimal.TryParse(s["TargetMarginPercent"], out var margin) ? margin : 0,
                Locale = new ShopLocaleDto
                {
                    CountryIsoCode = s["CountryCode"] ?? "ZA",
                    CurrencyCode = s["CurrencyCode"] ?? "ZAR",
                    CurrencySymbol = s["CurrencySymbol"] ?? "R",
                    TaxRegistered = bool.TryParse(s["TaxRegistered"], out var tr) && tr,
                    TaxRate = decimal.TryParse(s["TaxRate"], out var rate) ? rate : 0,
                },
            };
            foreach (var m in s.GetSection("Modules").GetChildren()) shop.Modules.Add(m.Value!);
            shop.Locale.CreditEnabled = shop.Modules.Contains("credit");
            shop.Locale.PaymentMethods = s.GetSection("PaymentMethods").Get<List<PaymentMethodDto>>() ?? [];
            shop.Locale.Loyalty = s.GetSection("Loyalty").Get<belvaTo.Shared.Loyalty.LoyaltyLocaleDto>();
            shop.Locale.WalletEnabled = shop.CreditSettings.WalletEnabled;
            CustomerRoutes.SeedProgram(shop);
            LaundryRoutes.Seed(shop, s.GetSection("LaundryServices"));
            LoadSheddingRoutes.Seed(shop, s.GetSection("LoadShedding"));
            foreach (var name in s.GetSection("Suppliers").GetChildren())
                shop.Suppliers.Add(new SupplierDto { Id = Guid.NewGuid().ToString("N"), ShopId = shop.Id, Name = name.Value! });
            foreach (var p in s.GetSection("Products").GetChildren())
                if (p.Get<ProductDto>() is { } product) { product.Id = Guid.NewGuid().ToString("N"); product.ShopId = shop.Id; shop.Products.Add(product); }
            shop.Places.AddRange(s.GetSection("Places").Get<List<PlaceFoundDto>>() ?? []);
            Shops[shop.Id] = shop;
            AddUser(s.GetSection("Owner"), shop.Id, "Owner");
            foreach (var staff in s.GetSection("Staff").GetChildren()) AddUser(staff, shop.Id, staff["Role"] ?? "Cashier");
        }
    }

    private void AddUser(IConfigurationSection u, string shopId, string role)
    {
        if (!u.Exists()) return;
        Users.Add(new StoredUser
        {
            Username = u["Username"]!,
            Email = u["Email"],
            FullName = u["FullName"] ?? u["Username"]!,
            Role = role,
            ShopId = shopId,
            PasswordHash = Hash(u["Password"]!),
            PinHash = u["Pin"] is { Length: > 0 } pin ? Hash(shopId + "|" + pin) : null,
            EmployeeNumber = u["EmployeeNumber"],
            Phone = u["Phone"],
            Pay = u.GetSection("Pay").Get<StoredPay>(),
        });
    }

    /// <summary>A user by user name or email, any case.</summary>
    public StoredUser? FindUser(string who) => Users.FirstOrDefault(u =>
        string.Equals(u.Username, who, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Email, who, StringComparison.OrdinalIgnoreCase));

    public Session Issue(StoredUser user)
    {
        var session = new Session(user.Id, NewToken(), NewToken(), DateTime.UtcNow.Add(AccessLifetime));
        Sessions.Add(session);
        return session;
    }
}
