/*
 * Shows a small modal with the printable text of an account payment slip and lets the cashier
 * send, print or share it, or close the sheet. OnParametersSetAsync rebuilds the slip text on
 * every parameter update and, once per slip reference, looks up the customer's phone and email to
 * prefill the send form. BuildRenderTree only reads what that step stored in _text, _phone and
 * _email. The Print button appears when a printer is configured, otherwise a setup button when
 * printing is supported. Every way out of the sheet goes through the parent's OnClose callback.
 */
#pragma warning disable CS1591
namespace belvaTo.POS.Hybrid.Shared.Pos
{
    using belvaTo.Shared.Infrastructure.State;
    using belvaTo.Shared.Models.DTOs;
    using belvaTo.Shared.Printing;
    using belvaTo.Shared.Services.Interfaces;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using System;
    using System.Threading.Tasks;

    public class PosAccountSlipSheet : ComponentBase
    {
        /// <summary>
        /// Contact details handed to PosSendDocument: Slip.Phone first, then the customer record's
        /// phone if the slip had none; email comes only from the customer record.
        /// </summary>
        private string _phone;
        private string _email;
        /// <summary>
        /// Slip reference the contact lookup last ran for, so re-renders of the same slip don't
        /// repeat the customer fetch.
        /// </summary>
        private string _loadedFor;
        /// <summary>
        /// True while PrintAsync awaits the printer; it disables the Print button and adds the
        /// loading class.
        /// </summary>
        private bool _printing;
        /// <summary>
        /// Starts empty so the pre element and the send component never receive null before
        /// OnParametersSetAsync fills it.
        /// </summary>
        private string _text = "";

        /// <summary>
        /// Read without null checks in Caption, the render tree and OnParametersSetAsync, so the
        /// parent must always supply it.
        /// </summary>
        [Parameter]
        [EditorRequired]
        public AccountPaymentSlip Slip { get; set; }

        /// <summary>
        /// Optional; when null or empty no customer lookup runs and only Slip.Phone is used.
        /// </summary>
        [Parameter]
        public string CustomerId { get; set; }

        /// <summary>
        /// Bound to the modal's own close, the header X, the Done button and the send component's
        /// OnSent; SetUpPrinter also invokes it before navigating.
        /// </summary>
        [Parameter]
        public EventCallback OnClose { get; set; }

        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private ICustomerService Customers { get; set; }

        [Inject]
        private NavigationManager Nav { get; set; }

        [Inject]
        private PosUiService Ui { get; set; }

        [Inject]
        private ReceiptPrinting Printer { get; set; }

        /// <summary>
        /// With Title null and Reference R-12 this reads "Payment R-12: " plus the amount formatted
        /// by Money.F with 2, then " received — thank you!".
        /// </summary>
        private string Caption =>
            $"{Slip.Title ?? "Payment"} {Slip.Reference}: {Money.F(Slip.Amount, 2)} received — thank you!";

        /// <summary>
        /// Sequence numbers are fixed per source position so the diff can match nodes; the two
        /// printer branches use separate ranges (49–57 and 58–65), and any added node needs a
        /// number not used elsewhere.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PosModal>(0);
            builder.AddComponentParameter(1, "Size", "sm");
            builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, OnClose));
            builder.AddComponentParameter(3, "AriaLabel", "Payment slip");
            builder.AddComponentParameter(4, "ZIndex", 1100);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(6, "div");
                content.AddAttribute(7, "class", "pos-modal__head");
                content.OpenElement(8, "div");
                content.AddAttribute(9, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
                content.OpenComponent<PosIcon>(10);
                content.AddComponentParameter(11, "Name", "receipt");
                content.AddComponentParameter(12, "Size", 18);
                content.CloseComponent();
                content.CloseElement();
                content.AddMarkupContent(13, "\n        ");
                content.OpenElement(14, "div");
                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "pos-modal__title");
                content.AddContent(17, Slip.Title ?? "Payment slip");
                content.CloseElement();
                content.OpenElement(18, "div");
                content.AddAttribute(19, "class", "pos-modal__sub pos-mono");
                content.AddContent(20, Slip.Reference);
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(21, "\n        ");
                content.OpenElement(22, "button");
                content.AddAttribute(23, "type", "button");
                content.AddAttribute(24, "class", "pos-iconbtn pos-iconbtn--sm pos-modal__close");
                content.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
                content.AddAttribute(26, "aria-label", "Close");
                content.OpenComponent<PosIcon>(27);
                content.AddComponentParameter(28, "Name", "x");
                content.AddComponentParameter(29, "Size", 14);
                content.CloseComponent();
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(30, "\n    ");
                content.OpenElement(31, "pre");
                content.AddAttribute(32, "class", "pos-receipt-paper");
                content.AddAttribute(33, "aria-label", "Slip text");
                // A pre element keeps the line breaks and spacing of the generated slip text.
                content.AddContent(34, _text);
                content.CloseElement();
                content.AddMarkupContent(35, "\n\n    ");
                content.OpenComponent<PosSendDocument>(36);
                content.AddComponentParameter(37, "Id", "slip");
                content.AddComponentParameter(38, "Text", _text);
                content.AddComponentParameter(39, "Title", Slip.Title ?? "Payment slip");
                content.AddComponentParameter(40, "Number", Slip.Reference);
                content.AddComponentParameter(41, "Caption", Caption);
                content.AddComponentParameter(42, "CustomerName", Slip.CustomerName);
                content.AddComponentParameter(43, "Phone", _phone);
                content.AddComponentParameter(44, "Email", _email);
                // Closes the sheet whenever PosSendDocument raises OnSent.
                content.AddComponentParameter(45, "OnSent", EventCallback.Factory.Create(this, OnClose));
                content.CloseComponent();
                content.AddMarkupContent(46, "\n\n    ");
                content.OpenElement(47, "div");
                content.AddAttribute(48, "class", "row gap-2 mt-4");
                // Configured printer gives Print; otherwise a supported platform gives "Set up
                // printer"; with neither, only Share and Done remain.
                if (Printer.IsConfigured)
                {
                    content.OpenElement(49, "button");
                    content.AddAttribute(50, "type", "button");
                    content.AddAttribute(51, "class", "pos-btn pos-btn--lg grow " + (_printing ? "pos-btn--loading" : ""));
                    content.AddAttribute(52, "disabled", _printing);
                    content.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
                    content.OpenComponent<PosIcon>(54);
                    content.AddComponentParameter(55, "Name", "printer");
                    content.AddComponentParameter(56, "Size", 16);
                    content.CloseComponent();
                    content.AddContent(57, " Print");
                    content.CloseElement();
                }
                else if (Printer.IsSupported)
                {
                    content.OpenElement(58, "button");
                    content.AddAttribute(59, "type", "button");
                    content.AddAttribute(60, "class", "pos-btn pos-btn--lg grow");
                    content.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetUpPrinter));
                    content.OpenComponent<PosIcon>(62);
                    content.AddComponentParameter(63, "Name", "printer");
                    content.AddComponentParameter(64, "Size", 16);
                    content.CloseComponent();
                    content.AddContent(65, " Set up printer");
                    content.CloseElement();
                }
                // Share is always offered, whatever the printer state.
                content.OpenElement(66, "button");
                content.AddAttribute(67, "type", "button");
                content.AddAttribute(68, "class", "pos-btn pos-btn--lg grow");
                content.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShareAsync));
                content.OpenComponent<PosIcon>(70);
                content.AddComponentParameter(71, "Name", "share");
                content.AddComponentParameter(72, "Size", 16);
                content.CloseComponent();
                content.AddContent(73, " Share");
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(74, "\n    ");
                content.OpenElement(75, "button");
                content.AddAttribute(76, "type", "button");
                content.AddAttribute(77, "class", "pos-btn pos-btn--primary pos-btn--lg pos-btn--block mt-2");
                content.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
                content.OpenComponent<PosIcon>(79);
                content.AddComponentParameter(80, "Name", "check");
                content.AddComponentParameter(81, "Size", 16);
                content.CloseComponent();
                content.AddContent(82, " Done");
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The text is rebuilt before the reference check, so a slip whose details change but keep
        /// the same reference still shows current text; only the contact lookup is skipped on a
        /// repeat reference.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            _text = Printer.AccountPaymentText(Slip);
            if (_loadedFor == Slip.Reference)
            {
                return;
            }
            // Recorded before the await, so another parameter update with the same reference
            // during the fetch returns early instead of starting a second lookup.
            _loadedFor = Slip.Reference;
            _phone = Slip.Phone;
            // Cleared so an email from a previous slip doesn't carry over when the reference
            // changes.
            _email = null;
            if (!string.IsNullOrEmpty(CustomerId))
            {
                try
                {
                    CustomerDto customer = await Customers.GetByIdAsync(CustomerId);
                    if (customer != null)
                    {
                        // A phone on the slip wins; the customer's phone only fills an empty one.
                        if (string.IsNullOrEmpty(_phone))
                        {
                            string phone = customer.Phone;
                            if (!string.IsNullOrEmpty(phone))
                            {
                                _phone = phone;
                            }
                        }
                        string email = customer.Email;
                        if (!string.IsNullOrEmpty(email))
                        {
                            _email = email;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// ReceiptPicture.ShareAsync returns null on success or a message, which is shown as a
        /// warning; the share title is "Payment " plus the reference.
        /// </summary>
        private async Task ShareAsync()
        {
            string error = await ReceiptPicture.ShareAsync(JS, _text, Slip.Reference, "Payment " + Slip.Reference);
            if (error != null)
            {
                Ui.Warn(error);
            }
        }

        private async Task PrintAsync()
        {
            // The handler yields at the await below, so Blazor renders once with the loading state
            // and again after the handler finishes with it cleared.
            _printing = true;
            var (ok, error) = await Printer.PrintAccountPaymentAsync(Slip);
            _printing = false;
            if (ok)
            {
                Ui.Success("Slip printed");
            }
            else
            {
                // Used when printing fails without a message of its own.
                Ui.Warn(error ?? "The slip didn't print.");
            }
        }

        private async Task SetUpPrinter()
        {
            // Closes the sheet first, then does ordinary in-app navigation to /settings (forceLoad
            // and replace both false, so a history entry is added).
            await OnClose.InvokeAsync();
            Nav.NavigateTo("/settings", false, false);
        }
    }
}
