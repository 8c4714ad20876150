// Stand-in for the cloud API's hire routes: equipment, bookings through their life, venues,
// rent-to-own, stickers and the places an address search finds, all computed from the shop's data.
using System.Globalization;
using belvaTo.Shared.Models.DTOs;
using QRCoder;

namespace belvaTo.Stubs.CloudApi;

public static class HireRoutes
{
    private static readonly string[] Units = ["ea", "m", "cm", "kg", "g", "l", "ml"];
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    public static void Map(RouteGroupBuilder api)
    {
        const string H = "/shops/{shopId}/hire";
        api.MapGet(H + "/assets", (string shopId, bool? availableOnly, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.HireAssets.Select(a => Asset(s, a)).Where(a => availableOnly != true || a.Status == "Available").ToList())));

        api.MapGet(H + "/assets/find", (string shopId, string number, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            s.HireAssets.FirstOrDefault(a => a.Id == number || string.Equals(a.AssetNumber, number, StringComparison.OrdinalIgnoreCase)) is { } a
                ? Api.Ok(Asset(s, a)) : Api.Fail($"{number} is not among this shop's equipment.", 404)));

        api.MapPost(H + "/assets", (string shopId, HireAssetInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (string.IsNullOrWhiteSpace(input.Name)) return Api.Fail("Give it a name.");
            if (input.DailyRate < 0 || input.Cost < 0) return Api.Fail("Prices can't be negative.");
            if (input.Id is not null)
            {
                var a = s.HireAssets.FirstOrDefault(x => x.Id == input.Id);
                if (a is null) return Api.NotFound("Equipment");
                (a.Name, a.Category, a.Description, a.SerialNumber, a.Cost, a.DailyRate, a.Notes) =
                    (input.Name.Trim(), input.Category, input.Description, input.SerialNumber, input.Cost, input.DailyRate, input.Notes);
                return Api.Ok(Asset(s, a));
            }
            var count = input.Quantity ?? 1;
            if (count is < 1 or > 50) return Api.Fail("Add between 1 and 50 at a time.");
            HireAssetDto? first = null;
            for (var i = 0; i < count; i++)
            {
                var a = new HireAssetDto
                {
                    Id = Guid.NewGuid().ToString("N"), AssetNumber = $"A-{s.HireAssets.Count + 1:0000}", Name = input.Name.Trim(),
                    Category = input.Category, Description = input.Description, SerialNumber = count == 1 ? input.SerialNumber : null,
                    Cost = input.Cost, DailyRate = input.DailyRate, Notes = input.Notes, LastServicedAt = DateTime.UtcNow,
                };
                s.HireAssets.Add(a);
                first ??= a;
            }
            return Api.Ok(Asset(s, first!));
        }));

        api.MapPut(H + "/assets/{assetId}/service-plan", (string shopId, string assetId, HireServicePlanInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.HireAssets.FirstOrDefault(a => a.Id == assetId) is not { } a) return Api.NotFound("Equipment");
            if (input.EveryDays < 0 || input.EveryHires < 0) return Api.Fail("A plan can't be negative.");
            (a.ServiceEveryDays, a.ServiceEveryHires) = (input.EveryDays, input.EveryHires);
            return Api.Ok(Asset(s, a));
        }));

        api.MapPost(H + "/assets/{assetId}/serviced", (string shopId, string assetId, HireServicedInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.HireAssets.FirstOrDefault(a => a.Id == assetId) is not { } a) return Api.NotFound("Equipment");
            if (string.IsNullOrWhiteSpace(input.Note)) return Api.Fail("Say what was done.");
            (a.LastServicedAt, a.HiresSinceService) = (DateTime.UtcNow, 0);
            a.Notes = $"{DateTime.Now:d MMM yyyy}: serviced, {input.Note.Trim()} ({input.Cost:0.00})" + (a.Notes is null ? "" : "\n" + a.Notes);
            if (input.Ready && a.Status == "Workshop") a.Status = "Available";
            return Api.Ok(Asset(s, a));
        }));

        api.MapPut(H + "/materials/{productId}/unit", (string shopId, string productId, HireMaterialUnitInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.Products.FirstOrDefault(p => p.Id == productId) is not { } product) return Api.NotFound("Product");
            if (!Units.Contains(input.Unit) || input.PackSize <= 0) return Api.Fail("Choose a unit and how much one holds.");
            var m = s.HireMaterials.FirstOrDefault(x => x.ProductId == productId);
            if (m is null) s.HireMaterials.Add(m = new HireMaterialDto { ProductId = productId });
            (m.Name, m.Unit, m.PackSize) = (product.Name, input.Unit, input.Unit == "ea" ? 1m : input.PackSize);
            return Api.Ok(m);
        }));

        api.MapGet(H + "/settings", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(s.HireSettings)));
        api.MapPut(H + "/settings", (string shopId, HireSettingsInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (input.WaiverPercent is < 0 or > 50) return Api.Fail("The waiver is between 0% and 50%.");
            if (input.ServiceEveryDays < 0 || input.ServiceEveryHires < 0) return Api.Fail("A service plan can't be negative.");
            var h = s.HireSettings;
            h.WaiverPercent = input.WaiverPercent;
            h.ServiceEveryDays = input.ServiceEveryDays > 0 ? input.ServiceEveryDays : null;
            h.ServiceEveryHires = input.ServiceEveryHires > 0 ? input.ServiceEveryHires : null;
            h.Base = Loc(input.Base);
            return Api.Ok(h);
        }));

        api.MapGet(H + "/availability", (string shopId, string from, string to, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (!DateOnly.TryParse(from, CultureInfo.InvariantCulture, out var f) || !DateOnly.TryParse(to, CultureInfo.InvariantCulture, out var t) || t < f)
                return Api.Fail("The last day can't be before the first.");
            return Api.Ok(s.HireAssets.Select(a => Availability(s, a, f, t, null)).ToList());
        }));

        api.MapGet(H + "/bookings", (string shopId, string? status, string? search, int? skip, int? take, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var rows = s.HireBookings.Select(b => Refresh(s, b)).Where(b => status switch
            {
                null or "" or "all" => true,
                "open" => b.IsOpen,
                _ => b.Status == status,
            });
            if (!string.IsNullOrWhiteSpace(search))
            {
                var q = search.Trim();
                var digits = new string(q.Where(char.IsDigit).ToArray());
                rows = rows.Where(b => $"{b.BookingNumber} {b.CustomerName} {b.Pieces}".Contains(q, StringComparison.OrdinalIgnoreCase)
                    || digits.Length >= 3 && (b.CustomerPhone ?? "").Replace(" ", "").EndsWith(digits));
            }
            var list = rows.OrderByDescending(b => b.StartDate).ThenByDescending(b => b.BookingNumber).ToList();
            return Api.Ok(new HireBookingPageDto { Items = list.Skip(Math.Max(0, skip ?? 0)).Take(Math.Clamp(take ?? 50, 1, 200)).ToList(), Total = list.Count });
        }));

        api.MapGet(H + "/bookings/{id}", (string shopId, string id, HttpContext ctx) => WithBooking(ctx, shopId, id, (s, b) => Api.Ok(b)));

        api.MapPost(H + "/bookings", (string shopId, HireCreateInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.HireBookings.FirstOrDefault(b => b.Id == input.OperationId) is { } again) return Api.Ok(Refresh(s, again));
            if (s.Customers.FirstOrDefault(c => c.Id == input.CustomerId) is not { } customer) return Api.NotFound("Customer");
            if (input.EndDate < input.StartDate) return Api.Fail("The last day can't be before the first.");
            if (input.AssetIds.Count == 0) return Api.Fail("Choose the equipment.");
            if (input.DiscountAmount > 0 && string.IsNullOrWhiteSpace(input.DiscountReason)) return Api.Fail("Say why there is a discount.");
            if (input.DeliveryFee < 0 || input.DiscountAmount < 0) return Api.Fail("Amounts can't be negative.");
            var lines = new List<HireBookingLineDto>();
            foreach (var assetId in input.AssetIds.Distinct())
            {
                if (s.HireAssets.FirstOrDefault(a => a.Id == assetId) is not { } a) return Api.NotFound("Equipment");
                var free = Availability(s, a, input.StartDate, input.EndDate, null);
                if (!free.FreeAllPeriod)
                    return Api.Fail(free.Held.FirstOrDefault() is { } held
                        ? $"{a.AssetNumber} is already booked on {held.Day:d MMM} ({held.BookingNumber})."
                        : $"{a.AssetNumber} can't be hired now ({free.StatusLabel}).", 409);
                lines.Add(new HireBookingLineDto { AssetId = a.Id, AssetNumber = a.AssetNumber, Name = a.Name, DailyRate = a.DailyRate });
            }
            var user = ctx.User();
            var b = new HireBookingDto
            {
                Id = input.OperationId, BookingNumber = $"HB-{s.HireBookings.Count + 1:0000}", CustomerId = customer.Id,
                CustomerName = $"{customer.FirstName} {customer.LastName}".Trim(), CustomerPhone = customer.Phone,
                StartDate = input.StartDate, EndDate = input.EndDate, Status = "Booked", Lines = lines,
                EventAddress = input.EventAddress, EventLocation = Loc(input.EventLocation), Notes = input.Notes,
                DeliveryFee = input.DeliveryFee, WaiverPercent = input.Waiver ? s.HireSettings.WaiverPercent : 0,
                DiscountAmount = input.DiscountAmount, DiscountReason = input.DiscountReason,
                History = [new HireHistoryDto { At = DateTime.UtcNow, Label = "Booked", ByName = user.FullName }],
            };
            Refresh(s, b);
            if (input.Deposit is { Amount: > 0 } d)
            {
                if (d.Amount > b.Total) return Api.Fail("The deposit is more than the booking.");
                b.Payments.Add(new HirePaymentDto { Amount = d.Amount, Method = d.Method, Note = "Deposit", At = DateTime.UtcNow });
                ShiftRoutes.TakeCash(s, d.Method, d.DrawerId, d.Amount);
            }
            s.HireBookings.Add(b);
            return Api.Ok(Refresh(s, b));
        }));

        api.MapPost(H + "/bookings/{id}/out", (string shopId, string id, HireOutInput input, HttpContext ctx) => WithBooking(ctx, shopId, id, (s, b) =>
        {
            if (b.Status != "Booked") return Api.Fail($"{b.BookingNumber} is {b.StatusLabel.ToLowerInvariant()}, not waiting to go out.");
            if (b.Lines.Select(l => s.HireAssets.First(a => a.Id == l.AssetId)).FirstOrDefault(a => a.Status == "Workshop" || Holder(s, a.Id) is not null) is { } busy)
                return Api.Fail($"{busy.AssetNumber} isn't back yet.", 409);
            b.Status = "Out";
            b.EventLocation = Loc(input.Location) ?? b.EventLocation;
            Step(ctx, b, "Out with the customer", input.Note);
            return Api.Ok(Refresh(s, b));
        }));

        api.MapPost(H + "/bookings/{id}/payments", (string shopId, string id, HirePaymentInput input, HttpContext ctx) => WithBooking(ctx, shopId, id, (s, b) =>
        {
            if (b.Payments.Any(p => p.Note == input.OperationId)) return Api.Ok(b);
            if (!b.IsOpen) return Api.Fail($"{b.BookingNumber} is {b.StatusLabel.ToLowerInvariant()}.");
            if (input.Amount <= 0) return Api.Fail("Enter an amount.");
            if (input.Amount > b.Balance) return Api.Fail($"That is more than the {b.Balance:0.00} still to pay.");
            b.Payments.Add(new HirePaymentDto { Amount = input.Amount, Method = input.Method, Note = input.Reference, At = DateTime.UtcNow });
            ShiftRoutes.TakeCash(s, input.Method, input.DrawerId, input.Amount);
            Step(ctx, b, "Payment", $"{input.Amount:0.00} {input.Method}");
            return Api.Ok(CloseIfPaid(s, Refresh(s, b)));
        }));

        api.MapPost(H + "/bookings/{id}/return", (string shopId, string id, HireReturnInput input, HttpContext ctx) => WithBooking(ctx, shopId, id, (s, b) =>
        {
            if (b.Status != "Out") return Api.Fail($"{b.BookingNumber} isn't out.");
            if (input.Items.FirstOrDefault(i => i.Damaged && string.IsNullOrWhiteSpace(i.Note)) is { } bad)
                return Api.Fail($"Say what is wrong with {b.Lines.FirstOrDefault(l => l.AssetId == bad.AssetId)?.AssetNumber}.");
            if (b.Lines.FirstOrDefault(l => input.Items.All(i => i.AssetId != l.AssetId)) is { } missing)
                return Api.Fail($"Say how {missing.AssetNumber} came back.");
            if (input.Charges.Any(c => c.Amount <= 0)) return Api.Fail("A charge needs an amount.");
            foreach (var line in b.Lines)
            {
                var item = input.Items.First(i => i.AssetId == line.AssetId);
                (line.Damaged, line.ReturnNote) = (item.Damaged, item.Note);
                var a = s.HireAssets.First(x => x.Id == line.AssetId);
                a.HiresSinceService++;
                if (item.Damaged) a.Status = "Workshop";
            }
            b.Charges.AddRange(input.Charges.Select(c => new HireChargeDto { Reason = c.Reason, Amount = c.Amount }));
            b.Status = "Returned";
            var damaged = b.Lines.Count(l => l.Damaged);
            Step(ctx, b, "Back in", damaged == 0 ? "All in good order" : $"{damaged} damaged");
            return Api.Ok(CloseIfPaid(s, Refresh(s, b)));
        }));

        api.MapPost(H + "/bookings/{id}/cancel", (string shopId, string id, HireCancelInput input, HttpContext ctx) => WithBooking(ctx, shopId, id, (s, b) =>
        {
            if (b.Status != "Booked") return Api.Fail(b.Status == "Out" ? "The equipment is out: book it back in first." : $"{b.BookingNumber} is {b.StatusLabel.ToLowerInvariant()}.");
            if (string.IsNullOrWhiteSpace(input.Reason)) return Api.Fail("Say why it is cancelled.");
            foreach (var paid in b.Payments.Where(p => !p.IsRefund).GroupBy(p => p.Method).ToList())
            {
                var back = paid.Sum(p => p.Amount) - b.Payments.Where(p => p.IsRefund && p.Method == paid.Key).Sum(p => p.Amount);
                if (back <= 0) continue;
                b.Payments.Add(new HirePaymentDto { Amount = back, Method = paid.Key, IsRefund = true, Note = "Refund", At = DateTime.UtcNow });
                ShiftRoutes.TakeCash(s, paid.Key, input.DrawerId, -back);
            }
            (b.Status, b.CancelReason) = ("Cancelled", input.Reason.Trim());
            Step(ctx, b, "Cancelled", b.CancelReason);
            return Api.Ok(Refresh(s, b));
        }));

        api.MapPost(H + "/bookings/{id}/remind", (string shopId, string id, HttpContext ctx) => WithBooking(ctx, shopId, id, (s, b) =>
        {
            if (b.Balance <= 0) return Api.Fail("Nothing is owed on this booking.");
            var email = s.Customers.FirstOrDefault(c => c.Id == b.CustomerId)?.Email;
            // The shop's WhatsApp is not connected here, so a reminder goes by e-mail where there is one.
            b.Reminders.Add(new HireReminderDto
            {
                At = DateTime.UtcNow, ByName = ctx.User().FullName, Ok = email is not null, Channel = "Email",
                Error = email is null ? "WhatsApp isn't connected and the customer has no e-mail address." : null,
            });
            return Api.Ok(b);
        }));

        api.MapGet(H + "/stickers", (string shopId, string? ids, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var wanted = ids?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var origin = ctx.RequestServices.GetRequiredService<IConfiguration>()["AdminUrl"]?.TrimEnd('/') ?? "";
            return Api.Ok(s.HireAssets.Where(a => wanted is null || wanted.Contains(a.Id) || wanted.Contains(a.AssetNumber)).Select(a => new HireStickerDto
            {
                AssetId = a.Id, AssetNumber = a.AssetNumber, Name = a.Name,
                Svg = new SvgQRCode(new QRCodeGenerator().CreateQrCode($"{origin}/admin/hire/a/{a.AssetNumber}", QRCodeGenerator.ECCLevel.M)).GetGraphic(4),
            }).ToList());
        }));

        api.MapGet(H + "/places", (string shopId, string q, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var words = (q ?? "").Split(' ', ',').Where(w => w.Length > 0).ToList();
            return Api.Ok(s.Places.Where(p => words.All(w => p.Address.Contains(w, StringComparison.OrdinalIgnoreCase))).Take(6).ToList());
        }));

        api.MapGet(H + "/venues", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.HirePlacements.Select(p => Venue(p.Placement, p.Start)).Reverse().ToList())));
        api.MapGet(H + "/venues/{id}", (string shopId, string id, HttpContext ctx) => WithVenue(ctx, shopId, id, (s, p, start) => Api.Ok(Venue(p, start))));
        api.MapPost(H + "/venues", (string shopId, HirePlacementInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.HirePlacements.FirstOrDefault(p => p.Placement.Id == input.OperationId) is { Placement: { } again }) return Api.Ok(Venue(again, default));
            if (Deal(input) is { } wrong) return Api.Fail(wrong);
            if (input.AssetIds is not { Count: > 0 }) return Api.Fail("Choose the tables to place.");
            var assets = input.AssetIds.Select(id => s.HireAssets.FirstOrDefault(a => a.Id == id)).ToList();
            if (assets.FirstOrDefault(a => a is null || Asset(s, a).Status != "Available") is var busy && assets.Any(a => a is null || Asset(s, a).Status != "Available"))
                return Api.Fail($"{busy?.AssetNumber ?? "A table"} isn't at the base.", 409);
            var p = new HirePlacementDto
            {
                Id = input.OperationId ?? Guid.NewGuid().ToString("N"), PlacementNumber = $"V-{s.HirePlacements.Count + 1:0000}",
                Location = Loc(input.Location), Items = assets.Select(a => new HirePlacedItemDto { AssetId = a!.Id, AssetNumber = a.AssetNumber, Name = a.Name }).ToList(),
            };
            SetDeal(p, input);
            foreach (var a in assets) a!.Status = "Placed";
            s.HirePlacements.Add((p, input.StartDate ?? Today));
            return Api.Ok(Venue(p, input.StartDate ?? Today));
        }));

        api.MapPut(H + "/venues/{id}", (string shopId, string id, HirePlacementInput input, HttpContext ctx) => WithVenue(ctx, shopId, id, (s, p, start) =>
        {
            if (Deal(input) is { } wrong) return Api.Fail(wrong);
            SetDeal(p, input);
            return Api.Ok(Venue(p, start));
        }));

        api.MapPost(H + "/venues/{id}/collections", (string shopId, string id, HireCollectInput input, HttpContext ctx) => WithVenue(ctx, shopId, id, (s, p, start) =>
        {
            if (p.Ended) return Api.Fail("This placement has ended.");
            decimal ours;
            if (p.IsCoinShare)
            {
                if (input.Lines is null || input.Lines.Any(l => l.Gross < 0)) return Api.Fail("Count each box.");
                ours = input.Lines.Sum(l => Math.Round(l.Gross * p.OurSharePercent / 100m, 2, MidpointRounding.AwayFromZero));
            }
            else if ((ours = input.Amount) <= 0) return Api.Fail("Enter the rent paid.");
            p.Collected += ours;
            ShiftRoutes.TakeCash(s, input.Method, input.DrawerId, ours);
            return Api.Ok(Venue(p, start));
        }));

        api.MapPost(H + "/venues/{id}/take-back", (string shopId, string id, HireTakeBackInput input, HttpContext ctx) => WithVenue(ctx, shopId, id, (s, p, start) =>
        {
            var items = p.Here.Where(i => input.AssetIds.Contains(i.AssetId)).ToList();
            if (items.Count == 0) return Api.Fail("Choose the tables to take back.");
            foreach (var i in items)
            {
                i.Removed = true;
                s.HireAssets.First(a => a.Id == i.AssetId).Status = input.Workshop ? "Workshop" : "Available";
            }
            p.Ended = !p.Here.Any();
            if (input.Note is not null) p.Notes = input.Note + (p.Notes is null ? "" : "\n" + p.Notes);
            return Api.Ok(Venue(p, start));
        }));

        api.MapPost(H + "/agreements/{id}/payments", (string shopId, string id, HirePaymentInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.HireAgreements.FirstOrDefault(a => a.Id == id) is not { } g) return Api.NotFound("Agreement");
            if (input.Amount <= 0 || input.Amount > g.Balance) return Api.Fail($"Enter an amount up to {g.Balance:0.00}.");
            g.AmountPaid += input.Amount;
            (g.Balance, g.Arrears) = (g.Price - g.AmountPaid, Math.Max(0, g.Arrears - input.Amount));
            if (g.Balance <= 0) g.Status = "Owned";
            ShiftRoutes.TakeCash(s, input.Method, input.DrawerId, input.Amount);
            return Api.Ok(g);
        }));

        api.MapPost(H + "/agreements/{id}/take-back", (string shopId, string id, HireAgreementEndInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.HireAgreements.FirstOrDefault(a => a.Id == id) is not { } g) return Api.NotFound("Agreement");
            if (string.IsNullOrWhiteSpace(input.Reason)) return Api.Fail("Say why it is taken back.");
            g.Status = "TakenBack";
            if (s.HireAssets.FirstOrDefault(a => a.AssetNumber == g.AssetNumber) is { } asset) asset.Status = "Workshop";
            return Api.Ok(g);
        }));
    }

    private static IResult WithBooking(HttpContext ctx, string shopId, string id, Func<ShopData, HireBookingDto, IResult> act) =>
        Api.WithShop(ctx, shopId, s => s.HireBookings.FirstOrDefault(b => b.Id == id || b.BookingNumber == id) is { } b
            ? act(s, Refresh(s, b)) : Api.NotFound("Booking"));

    private static IResult WithVenue(HttpContext ctx, string shopId, string id, Func<ShopData, HirePlacementDto, DateOnly, IResult> act) =>
        Api.WithShop(ctx, shopId, s => s.HirePlacements.FirstOrDefault(p => p.Placement.Id == id) is { Placement: { } p } found
            ? act(s, p, found.Start) : Api.NotFound("Placement"));

    private static HireLocationDto? Loc(HireLocationInput? l) => l is null ? null : new HireLocationDto { Lat = l.Lat, Lng = l.Lng, Label = l.Label };

    private static void Step(HttpContext ctx, HireBookingDto b, string label, string? note) =>
        b.History.Add(new HireHistoryDto { At = DateTime.UtcNow, Label = label, Note = note, ByName = ctx.User().FullName });

    /// <summary>The booking holding an asset now: out with a customer.</summary>
    private static HireBookingDto? Holder(ShopData s, string assetId) =>
        s.HireBookings.FirstOrDefault(b => b.Status == "Out" && b.Lines.Any(l => l.AssetId == assetId));

    /// <summary>An asset as the lists show it: where it is, what it earned, whether a service is due.</summary>
    private static HireAssetDto Asset(ShopData s, HireAssetDto a)
    {
        var holder = Holder(s, a.Id);
        a.IsOut = holder is not null;
        if (a.Status is "Available" or "Out") a.Status = a.IsOut ? "Out" : "Available";
        a.CurrentBookingNumber = holder?.BookingNumber;
        a.Location = holder?.EventLocation
            ?? s.HirePlacements.FirstOrDefault(p => p.Placement.Here.Any(i => i.AssetId == a.Id)).Placement?.Location;
        a.Earned = s.HireBookings.Where(b => b.Status == "Closed").SelectMany(b => b.Lines).Where(l => l.AssetId == a.Id).Sum(l => l.LineTotal);
        a.PaybackPercent = a.Cost > 0 ? Math.Round(a.Earned / a.Cost * 100m, 1) : null;
        int? days = a.ServiceEveryDays ?? s.HireSettings.ServiceEveryDays, hires = a.ServiceEveryHires ?? s.HireSettings.ServiceEveryHires;
        var since = (DateTime.UtcNow - (a.LastServicedAt ?? DateTime.UtcNow)).Days;
        a.ServiceDue = hires > 0 && a.HiresSinceService >= hires ? $"{a.HiresSinceService} hires since its last service"
            : days > 0 && since >= days ? $"{since} days since its last service" : null;
        return a;
    }

    /// <summary>Whether an asset is free every day from <paramref name="from"/> to <paramref name="to"/>.</summary>
    private static HireAvailabilityDto Availability(ShopData s, HireAssetDto a, DateOnly from, DateOnly to, string? except)
    {
        Asset(s, a);
        var held = new List<HireHeldDayDto>();
        foreach (var b in s.HireBookings.Where(b => b.Id != except && b.Status is "Booked" or "Out" && b.Lines.Any(l => l.AssetId == a.Id)))
        {
            // Equipment out past its last day is held until it is booked back in.
            var last = b.Status == "Out" && b.EndDate < Today ? Today : b.EndDate;
            for (var d = b.StartDate > from ? b.StartDate : from; d <= to && d <= last; d = d.AddDays(1))
                held.Add(new HireHeldDayDto { Day = d, BookingNumber = b.BookingNumber });
        }
        var label = a.Status switch { "Workshop" => "In the workshop", "Placed" => "At a venue", "RentToOwn" => "Rent-to-own", "Out" => "Out", _ => "Available" };
        return new HireAvailabilityDto
        {
            AssetId = a.Id, AssetNumber = a.AssetNumber, Name = a.Name, Category = a.Category, DailyRate = a.DailyRate,
            Status = a.Status, StatusLabel = label, Held = held.OrderBy(h => h.Day).ToList(),
            FreeAllPeriod = held.Count == 0 && a.Status is "Available" or "Out",
        };
    }

    /// <summary>Works a booking's days, money and state out from its lines, charges and payments.</summary>
    private static HireBookingDto Refresh(ShopData s, HireBookingDto b)
    {
        b.Days = b.EndDate.DayNumber - b.StartDate.DayNumber + 1;
        foreach (var l in b.Lines) (l.Days, l.LineTotal) = (b.Days, l.DailyRate * b.Days);
        var rental = b.Lines.Sum(l => l.LineTotal);
        b.WaiverAmount = Math.Round(rental * b.WaiverPercent / 100m, 2, MidpointRounding.AwayFromZero);
        var subtotal = rental + b.WaiverAmount + b.DeliveryFee + b.Charges.Sum(c => c.Amount);
        b.Total = Math.Max(0, subtotal - Math.Min(b.DiscountAmount, subtotal));
        var rate = s.Locale.TaxRegistered ? s.Locale.TaxRate : 0;
        b.TaxAmount = rate <= 0 ? 0 : Math.Round(b.Total * rate / (100 + rate), 2);
        b.AmountPaid = b.Payments.Sum(p => p.IsRefund ? -p.Amount : p.Amount);
        b.Balance = b.Status == "Cancelled" ? 0 : b.Total - b.AmountPaid;
        b.IsOpen = b.Status is "Booked" or "Out" or "Returned";
        b.DueBack = b.Status == "Out" && b.EndDate <= Today;
        b.DaysLate = b.Status == "Out" && b.EndDate < Today ? Today.DayNumber - b.EndDate.DayNumber : 0;
        b.Owing = b.Balance > 0 && (b.Status == "Returned" || b.DaysLate > 0);
        b.StatusLabel = b.Status switch { "Returned" => "Back", "Out" when b.DaysLate > 0 => "Overdue", _ => b.Status };
        b.DatesText = b.StartDate == b.EndDate ? $"{b.StartDate:ddd d MMM}" : $"{b.StartDate:d MMM} – {b.EndDate:d MMM}";
        b.Pieces = string.Join(", ", b.Lines.Select(l => $"{l.AssetNumber} {l.Name}"));
        return b;
    }

    /// <summary>Back and paid in full: the booking closes and becomes a sale.</summary>
    private static HireBookingDto CloseIfPaid(ShopData s, HireBookingDto b)
    {
        if (b.Status != "Returned" || b.Balance > 0) return b;
        var paid = b.Payments.Where(p => !p.IsRefund).GroupBy(p => p.Method).Select(g => new PaymentDto { Method = g.Key, Amount = g.Sum(p => p.Amount) }).ToList();
        var tx = new TransactionDto
        {
            Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, TransactionNumber = $"T{s.Transactions.Count + 1:00000}", TransactionDate = DateTime.UtcNow,
            CustomerId = b.CustomerId, CustomerName = b.CustomerName, Status = "Completed", IsSynced = true, Notes = "Hire " + b.BookingNumber,
            PaymentMethod = paid.Count == 1 ? paid[0].Method : "Split", Payments = paid, Subtotal = b.Total + b.DiscountAmount,
            DiscountAmount = b.DiscountAmount, TotalAmount = b.Total, TaxAmount = b.TaxAmount,
            Items = b.Lines.Select(l => new TransactionItemDto { Id = Guid.NewGuid().ToString("N"), ProductId = l.AssetId, ProductName = $"Hire {l.AssetNumber} {l.Name} × {l.Days} days", Quantity = 1, UnitPrice = l.LineTotal, LineTotal = l.LineTotal })
                .Concat(b.Charges.Select(c => new TransactionItemDto { Id = Guid.NewGuid().ToString("N"), ProductId = "hire-charge", ProductName = c.Reason, Quantity = 1, UnitPrice = c.Amount, LineTotal = c.Amount }))
                .ToList(),
        };
        s.Transactions.Add(tx);
        (b.Status, b.SaleTransactionId, b.SaleTransactionNumber) = ("Closed", tx.Id, tx.TransactionNumber);
        b.History.Add(new HireHistoryDto { At = DateTime.UtcNow, Label = "Closed", Note = "Sale " + tx.TransactionNumber, ByName = "" });
        return Refresh(s, b);
    }

    private static string? Deal(HirePlacementInput i) =>
        string.IsNullOrWhiteSpace(i.VenueName) ? "Give the venue a name."
        : i.Kind is not ("CoinShare" or "Rent") ? "Choose a coin share or a rent."
        : i.Kind == "CoinShare" && i.OurSharePercent is <= 0 or > 100 ? "Your share is between 1% and 100%."
        : i.Kind == "Rent" && i.RentAmount <= 0 ? "Enter the rent."
        : i.CollectEveryDays is < 1 or > 92 ? "Collect every 1 to 92 days." : null;

    private static void SetDeal(HirePlacementDto p, HirePlacementInput i)
    {
        (p.VenueName, p.ContactName, p.ContactPhone, p.Address, p.Kind) = (i.VenueName.Trim(), i.ContactName, i.ContactPhone, i.Address, i.Kind);
        (p.OurSharePercent, p.RentAmount, p.RentEvery, p.CollectEveryDays, p.Notes) = (i.OurSharePercent, i.RentAmount, i.RentEvery, i.CollectEveryDays, i.Notes);
    }

    /// <summary>A placement with the rent owed so far: each week or month begun since it was placed, less what was collected.</summary>
    private static HirePlacementDto Venue(HirePlacementDto p, DateOnly start)
    {
        if (!p.IsCoinShare && start != default)
        {
            var periods = p.RentEvery == "Week" ? (Today.DayNumber - start.DayNumber) / 7 + 1
                : (Today.Year - start.Year) * 12 + Today.Month - start.Month + 1;
            p.RentOwing = Math.Max(0, Math.Max(1, periods) * p.RentAmount - p.Collected);
        }
        return p;
    }
}
