/*
 * Backs a dialog that creates a customer when no Customer is passed and edits one otherwise,
 * copying its fields into local strings that are sent back on submit. On start it also checks with
 * the credit service whether the session may edit credit limits and, if so, whether the on-account
 * switch applies and what it starts at. Submit checks the first name, saves the customer, changes
 * the credit account only if the switch moved, and closes with the saved result. Errors appear in
 * the snackbar and leave the dialog open.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Customers.Dialogs;

public partial class CustomerFormDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ICustomerService CustomerService { get; set; } = default!;
    [Inject] private IShopService Shops { get; set; } = default!;
    [Inject] private ICreditService Credit { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;

    /// <summary>null = create, non-null = edit.</summary>
    [Parameter] public CustomerDto? Customer { get; set; }

    private string _firstName = "";
    private string _lastName = "";
    private string _email = "";
    private string _phone = "";
    private string _line1 = "";
    private string _line2 = "";
    private string _city = "";
    private string _province = "";
    private string _postalCode = "";
    private bool _saving;

    /// <summary>
    /// Stays false unless the permission and status checks pass, and while false SaveCreditAsync
    /// sends nothing.
    /// </summary>
    private bool _canGiveCredit;
    private bool _onAccount;
    /// <summary>
    /// Holds the loaded value so a save can tell whether the user actually toggled the switch.
    /// </summary>
    private bool _wasOnAccount;

    protected override async Task OnInitializedAsync()
    {
        // Uses the edited customer's shop first, then the session's, then an empty string.
        var shopId = Customer?.ShopId ?? Session.ShopId ?? "";
        try
        {
            var perms = await Credit.GetPermissionsAsync(shopId);
            // A null permission list counts as missing, leaving credit switched off.
            if (perms.Data?.Contains("credit.limit.edit") != true)
                return;
            if (Customer is not null)
            {
                var summary = await Credit.GetSummaryAsync(shopId, Customer.Id);
                var s = summary.Data;
                if (s is not null)
                {
                    // Only accounts with status None or Active in a credit-enabled shop may be
                    // changed here.
                    _canGiveCredit = s.ShopCreditEnabled &&
                        (s.Status == "None" || s.Status == "Active");
                    // Both start equal, so nothing is sent until the user flips the switch.
                    _wasOnAccount = _onAccount = s.CanBuyOnCredit;
                }
            }
            else
            {
                var settings = await Shops.GetSettingsAsync(shopId);
                // New customers start off account, and only the shop setting decides whether the
                // switch is offered.
                _canGiveCredit = settings?.Credit?.Enabled == true;
            }
        }
        catch { /* a dark credit service just hides the switch */ }
    }

    /// <summary>
    /// Blazor runs this before OnInitializedAsync, so the form fields are filled before any credit
    /// call is awaited.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Customer is not null)
        {
            _firstName = Customer.FirstName;
            _lastName = Customer.LastName;
            _email = Customer.Email ?? "";
            _phone = Customer.Phone ?? "";
            _line1 = Customer.Address?.Line1 ?? "";
            _line2 = Customer.Address?.Line2 ?? "";
            _city = Customer.Address?.City ?? "";
            _province = Customer.Address?.Province ?? "";
            _postalCode = Customer.Address?.PostalCode ?? "";
        }
    }

    private CustomerAddressDto? BuildAddress()
    {
        var addr = new CustomerAddressDto(_line1.Trim(), _line2.Trim(), _city.Trim(), _province.Trim(), _postalCode.Trim(),
            Customer?.Address?.Country);
        // Every part is trimmed and the existing country is kept, and an empty address is sent as
        // null.
        return addr.IsEmpty ? null : addr;
    }

    private async Task Submit()
    {
        if (string.IsNullOrWhiteSpace(_firstName))
        {
            Snackbar.Add("First name required", Severity.Error);
            return;
        }

        // The finally block resets this whether the save succeeds or throws.
        _saving = true;
        try
        {
            if (Customer is null)
            {
                var result = await CustomerService.CreateAsync(new CreateCustomerRequest(
                    Session.ShopId ?? "",
                    _firstName, _lastName,
                    _email.Length > 0 ? _email : null,
                    _phone.Length > 0 ? _phone : null,
                    BuildAddress()));
                // If the create returns null, the customer id is null and SaveCreditAsync skips
                // the credit change.
                await SaveCreditAsync(result?.ShopId ?? Session.ShopId ?? "", result?.Id);
                Snackbar.Add("Customer created", Severity.Success);
                MudDialog.Close(DialogResult.Ok(result));
            }
            else
            {
                var result = await CustomerService.UpdateAsync(Customer.Id, new UpdateCustomerRequest(
                    _firstName, _lastName,
                    _email.Length > 0 ? _email : null,
                    _phone.Length > 0 ? _phone : null,
                    BuildAddress()));
                await SaveCreditAsync(Customer.ShopId, Customer.Id);
                Snackbar.Add("Customer updated", Severity.Success);
                MudDialog.Close(DialogResult.Ok(result));
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error);
        }
        finally
        {
            _saving = false;
        }
    }

    private async Task SaveCreditAsync(string shopId, string? customerId)
    {
        // Example: loaded on account (true) and switched off gives false != true, so an update
        // with CreditEnabled false is sent.
        if (!_canGiveCredit || _onAccount == _wasOnAccount || string.IsNullOrEmpty(customerId))
            return;
        var result = await Credit.UpdateAccountAsync(shopId, customerId,
            new UpdateCreditAccountRequest
            {
                CreditEnabled = _onAccount,
                Reason = _onAccount ? "Turned on from the customer form" : "Turned off from the customer form"
            });
        // The customer is already saved by now, so a refused credit change is only a warning and
        // the dialog still closes.
        if (!result.Ok)
            Snackbar.Add("Saved the customer, but credit wasn't changed: " + result.Error, Severity.Warning);
    }
}
