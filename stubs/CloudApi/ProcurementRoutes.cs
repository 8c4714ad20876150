// Stand-in for the cloud API's buying side: suppliers, purchase orders, deliveries booked into stock, and paying suppliers.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

/// <summary>A payment to a supplier, and how much of it went to each delivery (the rest is paid ahead).</summary>
public sealed record StoredSupplierPayment(SupplierPaymentDto Payment, Dictionary<string, decimal> Applied);

public static class ProcurementRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/suppliers", (CreateSupplierRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (string.IsNullOrWhiteSpace(req.Name)) return Api.Fail("Supplier name is required");
            if (s.Suppliers.Any(x => string.Equals(x.Name, req.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
                return Api.Fail($"{req.Name.Trim()} is already a supplier.", StatusCodes.Status409Conflict);
            var supplier = new SupplierDto
            {
                Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, Name = req.Name.Trim(), TradingAs = req.TradingAs, RegistrationNo = req.RegistrationNo,
                VatNumber = req.VatNumber, ContactName = req.ContactName, Email = req.Email, Phone = req.Phone, WhatsApp = req.WhatsApp,
                PaymentTermsDays = req.PaymentTermsDays, LeadTimeDays = req.LeadTimeDays, MinimumOrderAmount = req.MinimumOrderAmount,
                BankName = req.BankName, BankAccountNo = req.BankAccountNo, BankBranchCode = req.BankBranchCode, Notes = req.Notes,
            };
            s.Suppliers.Add(supplier);
            AuditRoutes.Log(s, ctx.User(), "SupplierCreated", "Supplier", supplier.Id);
            return Api.Ok(supplier);
        }));
        api.MapPut("/suppliers/{supplierId}", (string supplierId, UpdateSupplierRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Suppliers, x => x.Id == supplierId, "Supplier", (s, x) =>
            {
                if (string.IsNullOrWhiteSpace(req.Name)) return Api.Fail("Supplier name is required");
                x.Name = req.Name.Trim(); x.TradingAs = req.TradingAs; x.Email = req.Email; x.Phone = req.Phone; x.WhatsApp = req.WhatsApp;
                x.PaymentTermsDays = req.PaymentTermsDays; x.LeadTimeDays = req.LeadTimeDays; x.MinimumOrderAmount = req.MinimumOrderAmount;
                x.Notes = req.Notes; x.Status = req.Status is "Inactive" ? "Inactive" : "Active"; x.ContactName = req.ContactName;
                AuditRoutes.Log(s, ctx.User(), "SupplierUpdated", "Supplier", x.Id);
                return Api.Ok(x);
            }));

        api.MapGet("/shops/{shopId}/purchase-orders", (string shopId, string? status, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var orders = s.PurchaseOrders.Where(o => status is null || o.Status == status).OrderByDescending(o => o.CreatedAt).Select(ListItem).ToList();
            return Api.Ok(new PurchaseOrderListDto { Orders = orders, TotalCount = orders.Count });
        }));
        api.MapGet("/purchase-orders/{id}", (string id, HttpContext ctx) => WithOrder(ctx, id, (_, o) => Api.Ok(o)));
        api.MapPost("/purchase-orders", (CreatePurchaseOrderRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (s.Suppliers.FirstOrDefault(x => x.Id == req.SupplierId) is not { } supplier) return Api.NotFound("Supplier");
            var lines = req.Items.Where(i => !string.IsNullOrEmpty(i.ProductId)).ToList();
            if (lines.Count == 0) return Api.Fail("Add at least one line.");
            if (lines.Any(i => i.Quantity <= 0 || i.UnitCost < 0)) return Api.Fail("Each line needs a quantity above zero and a cost.");
            if (lines.FirstOrDefault(i => s.Products.All(p => p.Id != i.ProductId)) is { } unknown) return Api.NotFound($"Product {unknown.ProductName}");
            var order = new PurchaseOrderDto
            {
                Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, OrderNumber = $"PO-{s.PurchaseOrders.Count + 1:0000}", SupplierId = supplier.Id,
                SupplierName = supplier.Name, DeliveryAddress = req.DeliveryAddress, Notes = req.Notes, OrderDate = req.OrderDate, CreatedAt = DateTime.UtcNow,
                ExpectedDeliveryDate = req.ExpectedDeliveryDate ?? DateTime.UtcNow.Date.AddDays(supplier.LeadTimeDays),
                Items = lines.Select(i =>
                {
                    var p = s.Products.First(x => x.Id == i.ProductId);
                    return new PurchaseOrderItemDto { ProductId = p.Id, ProductName = p.Name, SKU = p.SKU, Quantity = i.Quantity, UnitCost = i.UnitCost };
                }).ToList(),
            };
            Totals(s, order);
            s.PurchaseOrders.Add(order);
            AuditRoutes.Log(s, ctx.User(), "PurchaseOrderCreated", "PurchaseOrder", order.Id);
            return Api.Ok(order);
        }));
        api.MapPost("/purchase-orders/{id}/send", (string id, HttpContext ctx) => WithOrder(ctx, id, (_, o) =>
        {
            if (o.Status != "Draft") return Api.Fail($"{o.OrderNumber} was already sent.", StatusCodes.Status409Conflict);
            o.Status = "Sent";
            o.SentAt = DateTime.UtcNow;
            return Api.Ok(o);
        }));
        api.MapPost("/purchase-orders/{id}/invoice", (string id, RecordSupplierInvoiceRequest req, HttpContext ctx) => WithOrder(ctx, id, (_, o) =>
        {
            if (string.IsNullOrWhiteSpace(req.InvoiceNumber)) return Api.Fail("Type the invoice number.");
            o.SupplierInvoiceNumber = req.InvoiceNumber.Trim();
            return Api.Ok(o);
        }));
        api.MapPost("/purchase-orders/{id}/status", (string id, TransitionPurchaseOrderStatusRequest req, HttpContext ctx) => WithOrder(ctx, id, (s, o) =>
        {
            if (req.Status != "Cancelled" && req.Status != "Acknowledged") return Api.Fail($"An order can't be moved to {req.Status} by hand.");
            if (o.Status is "Received" or "PartiallyReceived" or "Cancelled") return Api.Fail($"{o.OrderNumber} is {o.Status} and can't change now.", StatusCodes.Status409Conflict);
            if (req.Status == "Cancelled" && string.IsNullOrWhiteSpace(req.Reason)) return Api.Fail("Give a reason for cancelling.");
            o.Status = req.Status;
            o.CancelReason = req.Status == "Cancelled" ? req.Reason!.Trim() : null;
            AuditRoutes.Log(s, ctx.User(), "PurchaseOrder" + req.Status, "PurchaseOrder", o.Id);
            return Api.Ok(o);
        }));

        api.MapGet("/shops/{shopId}/grns", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(s.Grns.OrderByDescending(g => g.ReceivedAt).ToList())));
        api.MapPost("/grns", (CreateGrnRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            var order = req.PurchaseOrderId is null ? null : s.PurchaseOrders.FirstOrDefault(o => o.Id == req.PurchaseOrderId);
            if (req.PurchaseOrderId is not null && order is null) return Api.NotFound("Purchase order");
            if (order is { Status: "Cancelled" or "Received" or "Draft" }) return Api.Fail($"{order.OrderNumber} is {order.Status.ToLowerInvariant()}: nothing is due on it.", StatusCodes.Status409Conflict);
            var lines = req.Lines.Where(l => l.ReceivedQty > 0).ToList();
            if (lines.Count == 0) return Api.Fail("Nothing was received.");
            if (lines.Any(l => s.Products.All(p => p.Id != l.ProductId))) return Api.Fail("Each line needs one of the shop's products.");
            // A line without a cost takes the order's cost for the product.
            lines = lines.Select(l => l.UnitCost > 0 ? l : l with { UnitCost = order?.Items.FirstOrDefault(i => i.ProductId == l.ProductId)?.UnitCost ?? 0 }).ToList();
            var total = lines.Sum(l => l.ReceivedQty * l.UnitCost);
            var invoiceDiffers = req.InvoicedAmount is { } invoiced && invoiced != total;
            var shortOrOver = order is not null && order.Items.Any(i => i.ReceivedQty + lines.Where(l => l.ProductId == i.ProductId).Sum(l => l.ReceivedQty) != i.Quantity);
            var grn = new GoodsReceivedNoteDto
            {
                Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, GrnNumber = $"GRN-{s.Grns.Count + 1:0000}", PurchaseOrderId = order?.Id, PurchaseOrderNumber = order?.OrderNumber,
                SupplierId = order?.SupplierId, SupplierName = order?.SupplierName, Lines = lines, DeliveryNoteNumber = req.DeliveryNoteNumber,
                SupplierInvoiceNumber = req.SupplierInvoiceNumber, InvoicedAmount = req.InvoicedAmount, Total = total, Notes = req.Notes,
                ReceivedAt = req.ReceivedAt ?? DateTime.UtcNow, HasInvoiceDiscrepancy = invoiceDiffers,
                Status = shortOrOver || lines.Any(l => l.Condition != "Good") || invoiceDiffers ? "Discrepancy" : "Draft",
            };
            s.Grns.Add(grn);
            return Api.Ok(grn);
        }));
        api.MapPost("/grns/{id}/confirm", (string id, HttpContext ctx) => Api.WithItem(ctx, s => s.Grns, g => g.Id == id, "Delivery", (s, grn) =>
        {
            if (grn.Confirmed) return Api.Fail($"{grn.GrnNumber} is already in stock.", StatusCodes.Status409Conflict);
            var order = s.PurchaseOrders.FirstOrDefault(o => o.Id == grn.PurchaseOrderId);
            foreach (var line in grn.Lines)
            {
                var product = s.Products.First(p => p.Id == line.ProductId);
                // Damaged goods are booked on the note but not into saleable stock.
                if (line.Condition != "Damaged")
                    InventoryRoutes.Move(s, product, "StockIn", line.ReceivedQty, true, grn.GrnNumber, order?.OrderNumber, ctx.User(), null);
                if (line.UnitCost > 0)
                {
                    product.LastGrnUnitCost = line.UnitCost;
                    product.LastGrnReceivedAt = grn.ReceivedAt;
                    if (!product.CostLocked) product.CostPrice = line.UnitCost;
                }
                if (order?.Items.FirstOrDefault(i => i.ProductId == line.ProductId) is { } item) item.ReceivedQty += line.ReceivedQty;
            }
            if (order is not null)
            {
                order.Status = order.Items.All(i => i.ReceivedQty >= i.Quantity) ? "Received" : "PartiallyReceived";
                order.ReceivedAt = DateTime.UtcNow;
            }
            grn.Confirmed = true;
            if (grn.Status == "Draft") grn.Status = "Received";
            AuditRoutes.Log(s, ctx.User(), "GrnConfirmed", "Grn", grn.Id);
            return Api.Ok(grn);
        }));

        api.MapGet("/shops/{shopId}/suppliers/{supplierId}/owed", (string shopId, string supplierId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            s.Suppliers.FirstOrDefault(x => x.Id == supplierId) is { } supplier ? Api.Ok(Owed(s, supplier)) : Api.NotFound("Supplier")));
        api.MapPost("/shops/{shopId}/supplier-payments", (string shopId, RecordSupplierPaymentRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.SupplierPayments.FirstOrDefault(p => p.Payment.Id == req.OperationId) is { } done) return Api.Ok(done.Payment);
            if (s.Suppliers.FirstOrDefault(x => x.Id == req.SupplierId) is not { } supplier) return Api.NotFound("Supplier");
            if (req.Amount <= 0) return Api.Fail("Enter the amount paid.");
            CashDrawerDto? drawer = null;
            if (req.Method == "TillCash")
            {
                drawer = ShiftRoutes.Drawer(s, req.DrawerId);
                if (drawer is null) return Api.Fail("Choose an open drawer to pay from.");
                if (drawer.ExpectedBalance < req.Amount) return Api.Fail($"The drawer holds only {drawer.ExpectedBalance:0.00}.");
            }
            var owed = Owed(s, supplier).Deliveries.ToDictionary(d => d.GrnId, d => d.Outstanding);
            var applied = new Dictionary<string, decimal>();
            var left = req.Amount;
            var order = (req.GrnIds ?? []).Concat(req.GrnIds is null ? owed.Keys : []).Where(owed.ContainsKey).Distinct();
            foreach (var grnId in order)
            {
                var part = Math.Min(left, owed[grnId]);
                if (part <= 0) continue;
                applied[grnId] = part;
                left -= part;
            }
            var payment = new SupplierPaymentDto
            {
                Id = req.OperationId, Number = $"SP-{s.SupplierPayments.Count + 1:0000}", SupplierId = supplier.Id, SupplierName = supplier.Name,
                Amount = req.Amount, Method = req.Method, Reference = req.Reference, RegisterNumber = drawer?.RegisterNumber, GrnIds = [.. applied.Keys],
                Notes = req.Notes, PaidAt = req.PaidOn?.ToDateTime(TimeOnly.MinValue) ?? DateTime.UtcNow,
            };
            s.SupplierPayments.Add(new StoredSupplierPayment(payment, applied));
            if (drawer is not null)
                ShiftRoutes.AddMovement(s, drawer, new CashMovementRequest(drawer.Id, "CashOut", req.Amount, $"{payment.Number} to {supplier.Name}", PaidTo: supplier.Name), ctx.User().FullName);
            AuditRoutes.Log(s, ctx.User(), "SupplierPaid", "SupplierPayment", payment.Id);
            return Api.Ok(payment);
        }));
        api.MapPost("/shops/{shopId}/supplier-payments/{paymentId}/void", (string shopId, string paymentId, VoidSupplierPaymentRequest req, HttpContext ctx) =>
            Api.WithShop(ctx, shopId, s =>
            {
                if (s.SupplierPayments.FirstOrDefault(p => p.Payment.Id == paymentId) is not { } stored) return Api.NotFound("Payment");
                if (stored.Payment.IsVoided) return Api.Fail($"{stored.Payment.Number} is already voided.", StatusCodes.Status409Conflict);
                if (string.IsNullOrWhiteSpace(req.Reason)) return Api.Fail("Say why the payment is voided.");
                stored.Payment.IsVoided = true;
                stored.Payment.VoidReason = req.Reason.Trim();
                AuditRoutes.Log(s, ctx.User(), "SupplierPaymentVoided", "SupplierPayment", paymentId);
                return Api.Ok(stored.Payment);
            }));
    }

    /// <summary>What the shop owes a supplier: each delivery in stock less what payments went to it; what was paid beyond is credit.</summary>
    private static SupplierOwedDetailDto Owed(ShopData s, SupplierDto supplier)
    {
        var payments = s.SupplierPayments.Where(p => p.Payment.SupplierId == supplier.Id && !p.Payment.IsVoided).ToList();
        var deliveries = s.Grns.Where(g => g.Confirmed && g.SupplierId == supplier.Id).OrderBy(g => g.ReceivedAt).Select(g =>
        {
            var payable = g.InvoicedAmount ?? g.Total;
            var paid = payments.Sum(p => p.Applied.GetValueOrDefault(g.Id));
            return new SupplierOwedDeliveryDto
            {
                GrnId = g.Id, GrnNumber = g.GrnNumber, ReceivedAt = g.ReceivedAt, SupplierInvoiceNumber = g.SupplierInvoiceNumber, Payable = payable,
                Paid = paid, Outstanding = payable - paid, Overdue = payable > paid && g.ReceivedAt.AddDays(supplier.PaymentTermsDays) < DateTime.UtcNow,
            };
        }).ToList();
        return new SupplierOwedDetailDto
        {
            Deliveries = deliveries,
            Payments = s.SupplierPayments.Where(p => p.Payment.SupplierId == supplier.Id).Select(p => p.Payment).Reverse().ToList(),
            Bank = new SupplierBankDto { BankName = supplier.BankName, BankAccountNo = supplier.BankAccountNo, BankBranchCode = supplier.BankBranchCode },
            Summary = new SupplierOwedSummaryDto
            {
                SupplierId = supplier.Id, SupplierName = supplier.Name, Owed = deliveries.Sum(d => d.Outstanding),
                Overdue = deliveries.Where(d => d.Overdue).Sum(d => d.Outstanding), UnpaidDeliveries = deliveries.Count(d => d.Outstanding > 0),
                Credits = payments.Sum(p => p.Payment.Amount - p.Applied.Values.Sum()),
            },
        };
    }

    private static void Totals(ShopData s, PurchaseOrderDto o)
    {
        o.SubTotal = o.Items.Sum(i => i.LineTotal);
        o.TaxAmount = s.Locale.TaxRegistered ? Math.Round(o.SubTotal * s.Locale.TaxRate / 100, 2) : 0;
        o.TotalAmount = o.SubTotal + o.TaxAmount;
    }

    private static PurchaseOrderListItemDto ListItem(PurchaseOrderDto o) => new()
    {
        Id = o.Id, OrderNumber = o.OrderNumber, SupplierName = o.SupplierName, Status = o.Status, Total = o.TotalAmount, TotalAmount = o.TotalAmount,
        OrderDate = o.OrderDate, CreatedAt = o.CreatedAt, ExpectedDeliveryDate = o.ExpectedDeliveryDate,
        DaysUntilDelivery = o.ExpectedDeliveryDate.Year <= 1 ? null : (int)(o.ExpectedDeliveryDate.Date - DateTime.UtcNow.Date).TotalDays,
        TotalItemsOrdered = o.Items.Sum(i => i.Quantity), TotalItemsReceived = o.Items.Sum(i => i.ReceivedQty),
        IsOverdue = o.Status is not ("Received" or "Cancelled" or "Draft") && o.ExpectedDeliveryDate.Year > 1 && o.ExpectedDeliveryDate.Date < DateTime.UtcNow.Date,
    };

    private static IResult WithOrder(HttpContext ctx, string id, Func<ShopData, PurchaseOrderDto, IResult> act) =>
        Api.WithItem(ctx, s => s.PurchaseOrders, o => o.Id == id, "Purchase order", act);
}
