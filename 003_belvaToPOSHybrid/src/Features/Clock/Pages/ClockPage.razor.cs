/*
 * Runs a four-step clock-in screen: the person types an employee number, enters a PIN, picks one
 * attendance action, then sees the result. The PIN step asks the workforce API to identify the
 * person, and keeps the number and PIN in fields so the later clock request can send them again
 * without asking. The status that comes back decides which action buttons are shown. A successful
 * clock action starts a one-second timer that counts down and then clears every field back to the
 * number step. The number, PIN, identity, result and busy flag are shared by all the render
 * helpers and handlers.
 */
using belvaTo.POS.Hybrid.Shared.Pos;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;

namespace belvaTo.POS.Hybrid.Features.Clock.Pages;

/// <summary>
/// The counter till — <c>/clock</c>. Number key + PIN → Clock in / break / back / out. One action
/// per visit, then it resets for the next person; no menus to fight with while someone is waiting.
/// </summary>
[Route("/clock")]
public class ClockPage : ComponentBase, IDisposable
{
    /// <summary>
    /// The render tree shows the part for the current step only; the handlers move it forward or
    /// back, and Reset sends it back to Number.
    /// </summary>
    private enum Step { Number, Pin, Action, Done }

    [Inject] private PosUiService Ui { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDeviceIdentityService Device { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IWorkforceApi Api { get; set; } = default!;

    private Step _step = Step.Number;
    private string _number = "";
    private string _pin = "";
    private bool _busy;
    private string? _error;
    /// <summary>
    /// Filled by a successful identify call and needed to render the Action step. The Done step
    /// still reads it for the name, so it is cleared only by Reset.
    /// </summary>
    private KioskIdentifyResponse? _who;
    private ClockResultDto? _result;
    /// <summary>
    /// Fetched the first time a clock action is sent, then reused for each later action while the
    /// page is alive.
    /// </summary>
    private string? _deviceId;
    /// <summary>
    /// Captured from the rendered pin pad so that a failed identify can clear it and show the
    /// failure.
    /// </summary>
    private PosPinPad? _pad;
    /// <summary>
    /// Seconds left on the Done screen before the page resets itself; the timer lowers it by one.
    /// </summary>
    private int _countdown;
    private System.Threading.Timer? _timer;

    private const string Styles =
        "<style>\n" +
        "    .clock-wrap { display:flex; justify-content:center; padding:8px 0 24px; }\n" +
        "    .clock-card { width:100%; max-width:420px; padding:20px; }\n" +
        "    .clock-number { font-size:2.2rem; font-weight:800; text-align:center; letter-spacing:.08em; margin:8px 0 14px; min-height:2.6rem; }\n" +
        "    .clock-actions { display:flex; flex-direction:column; gap:10px; }\n" +
        "    .clock-big { min-height:64px; font-size:1.1rem; }\n" +
        "</style>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers here are fixed per source position so the diff can match elements
        // between renders. Helper calls leave gaps for the numbers they use.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Clock in — Brightline Register")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "pos-page");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "pos-page__head");
        builder.AddMarkupContent(7, "<h2 class=\"pos-h2\">Clock in / out</h2>");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "pos-iconbtn pos-iconbtn--lg");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/people")));
        builder.AddAttribute(12, "aria-label", "Close");
        builder.AddAttribute(13, "title", "Close");
        // Icon takes this sequence and up to three after it (14 to 17), so the next element starts
        // at 20.
        Icon(builder, 14, "x", 16);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "clock-wrap");
        // If the Action or Done step is set but its data is missing, nothing is rendered inside
        // the wrapper.
        if (_step == Step.Number)
            RenderNumberStep(builder);
        else if (_step == Step.Pin)
            RenderPinStep(builder);
        else if (_step == Step.Action && _who is not null)
            RenderActionStep(builder, _who);
        else if (_step == Step.Done && _result is not null)
            RenderDoneStep(builder, _result);
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(30, Styles);
    }

    private void RenderNumberStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "pos-card pos-card--white clock-card");
        builder.AddMarkupContent(102, "<div class=\"t-sm muted\" style=\"text-align:center\">Type your <b>employee number</b></div>");

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "clock-number tnum");
        // An empty number shows a dash so the display row keeps its height.
        builder.AddContent(105, _number.Length == 0 ? "—" : _number);
        builder.CloseElement();

        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "pos-keypad");
        // Each lambda captures its own loop variable, so each key appends its own digit.
        foreach (var digit in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9" })
        {
            builder.OpenElement(108, "button");
            builder.AddAttribute(109, "type", "button");
            builder.AddAttribute(110, "class", "pos-key");
            builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddDigit(digit)));
            builder.AddContent(112, digit);
            builder.CloseElement();
        }

        builder.OpenElement(113, "button");
        builder.AddAttribute(114, "type", "button");
        builder.AddAttribute(115, "class", "pos-key pos-key--soft");
        builder.AddAttribute(116, "aria-label", "Delete last digit");
        builder.AddAttribute(117, "title", "Delete");
        builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteDigit));
        Icon(builder, 119, "delete", 18);
        builder.CloseElement();

        builder.OpenElement(125, "button");
        builder.AddAttribute(126, "type", "button");
        builder.AddAttribute(127, "class", "pos-key");
        builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddDigit("0")));
        builder.AddContent(129, "0");
        builder.CloseElement();

        builder.OpenElement(130, "button");
        builder.AddAttribute(131, "type", "button");
        builder.AddAttribute(132, "class", "pos-key pos-key--primary");
        // Next stays disabled until at least one digit is typed. The handler only changes step and
        // clears any old error.
        builder.AddAttribute(133, "disabled", _number.Length == 0);
        builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _step = Step.Pin;
            _error = null;
        }));
        Icon(builder, 135, "arrow-right", 14);
        builder.AddContent(140, " Next");
        builder.CloseElement();
        builder.CloseElement();

        // This is only a warning; the keypad and Next button stay usable while offline.
        if (!AppState.IsOnline)
            builder.AddMarkupContent(141, "<div class=\"pos-alert pos-alert--warning mt-3\">The till is offline. Clocking needs internet so your manager sees it right away — try again in a moment.</div>");

        builder.AddMarkupContent(142, "<div class=\"t-xs faint mt-3\" style=\"text-align:center\">Just the digits — \"7\" is fine for E-0007. Your manager gave you a PIN with your number.</div>");
        builder.CloseElement();
    }

    private void RenderPinStep(RenderTreeBuilder builder)
    {
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "pos-card pos-card--white clock-card");

        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "row between mb-3");
        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "t-sm muted");
        builder.AddContent(206, "Employee ");
        builder.OpenElement(207, "b");
        builder.AddAttribute(208, "class", "tnum");
        builder.AddContent(209, _number);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(210, "button");
        builder.AddAttribute(211, "type", "button");
        builder.AddAttribute(212, "class", "pos-btn pos-btn--ghost pos-btn--xs");
        builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            // Going back keeps the typed number so it can be edited; only the error is cleared.
            _step = Step.Number;
            _error = null;
        }));
        builder.AddContent(214, "Change");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(215, "<div class=\"t-sm muted mb-2\" style=\"text-align:center\">Enter your PIN</div>");

        builder.OpenComponent<PosPinPad>(216);
        // The busy flag is passed down so the pad can block input while Identify is waiting on the
        // server.
        builder.AddComponentParameter(217, "Busy", _busy);
        builder.AddComponentParameter(218, "SubmitLabel", "Continue");
        // With auto-submit on, the pad calls Identify with the PIN it collected; the employee
        // number comes from the field, not from the pad.
        builder.AddComponentParameter(219, "OnSubmit", EventCallback.Factory.Create<string>(this, Identify));
        builder.AddComponentParameter(220, "AutoSubmit", true);
        builder.AddComponentReferenceCapture(221, value => _pad = (PosPinPad)value);
        builder.CloseComponent();

        RenderError(builder, 222);
        builder.CloseElement();
    }

    private void RenderActionStep(RenderTreeBuilder builder, KioskIdentifyResponse who)
    {
        // The status from the identify response decides both the state line and which buttons
        // appear below.
        var status = who.Status;

        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "pos-card pos-card--white clock-card");

        builder.OpenElement(302, "div");
        builder.AddAttribute(303, "class", "row gap-3");
        builder.AddAttribute(304, "style", "align-items:center");
        builder.OpenElement(305, "div");
        builder.AddAttribute(306, "class", "pos-avatar pos-avatar--lg");
        builder.AddContent(307, Initial(who.Employee.Name));
        builder.CloseElement();

        builder.OpenElement(308, "div");
        builder.AddAttribute(309, "class", "grow");
        builder.OpenElement(310, "div");
        builder.AddAttribute(311, "class", "t-lg fw-700");
        builder.AddContent(312, who.Employee.Name);
        builder.CloseElement();
        builder.OpenElement(313, "div");
        builder.AddAttribute(314, "class", "t-sm muted");
        builder.AddContent(315, who.Employee.EmployeeNumber);
        builder.AddMarkupContent(316, " · ");
        builder.AddContent(317, StateText(status));
        builder.CloseElement();
        if (status.TodayShift is not null)
        {
            builder.OpenElement(318, "div");
            builder.AddAttribute(319, "class", "t-xs faint");
            builder.AddContent(320, status.TodayShift.Name);
            builder.AddContent(321, " ");
            builder.AddContent(322, status.TodayShift.StartUtc.ToLocalTime().ToString("HH:mm"));
            builder.AddMarkupContent(323, "–");
            builder.AddContent(324, status.TodayShift.EndUtc.ToLocalTime().ToString("HH:mm"));
            builder.AddMarkupContent(325, " · ");
            // Whole hours and leftover minutes come from one total; for example, 135 minutes shows
            // as "2h 15m today".
            builder.AddContent(326, status.TodayWorkedMinutes / 60);
            builder.AddContent(327, "h ");
            builder.AddContent(328, status.TodayWorkedMinutes % 60);
            builder.AddContent(329, "m today");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(330, "div");
        builder.AddAttribute(331, "class", "clock-actions mt-4");
        // Clocked out offers only Clock in. Clocked in offers Start break and Clock out. Any other
        // state, such as on a break, offers Back from break and Clock out.
        if (status.State == ClockState.ClockedOut)
        {
            ActionButton(builder, 332, "pos-btn pos-btn--primary pos-btn--lg pos-btn--block clock-big ", "log-in", " Clock in", ClockAction.ClockIn);
        }
        else
        {
            if (status.State == ClockState.ClockedIn)
                ActionButton(builder, 333, "pos-btn pos-btn--lg pos-btn--block ", "coffee", " Start break", ClockAction.StartBreak);
            else
                ActionButton(builder, 334, "pos-btn pos-btn--lg pos-btn--block ", "play", " Back from break", ClockAction.EndBreak);

            ActionButton(builder, 335, "pos-btn pos-btn--danger pos-btn--lg pos-btn--block clock-big ", "log-out", " Clock out", ClockAction.ClockOut);
        }
        builder.OpenElement(336, "button");
        builder.AddAttribute(337, "type", "button");
        builder.AddAttribute(338, "class", "pos-btn pos-btn--ghost pos-btn--block");
        // Cancel goes through Reset, which clears the number, PIN and identity, so the next person
        // starts from a blank keypad.
        builder.AddAttribute(339, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        builder.AddContent(340, "Not you? Cancel");
        builder.CloseElement();
        builder.CloseElement();

        RenderError(builder, 341);
        builder.CloseElement();
    }

    private void RenderDoneStep(RenderTreeBuilder builder, ClockResultDto result)
    {
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "pos-card pos-card--white clock-card");
        builder.AddAttribute(402, "style", "text-align:center");

        // The icon follows the state the server reports after the action: log-out when clocked
        // out, coffee when on a break, and a check for anything else. Only clocked out is shown in
        // the danger colour.
        var icon = result.State == ClockState.ClockedOut ? "log-out"
            : result.State == ClockState.OnBreak ? "coffee"
            : "check-circle";
        Icon(builder, 403, icon, 40, result.State == ClockState.ClockedOut ? "c-danger" : "c-success");

        builder.OpenElement(410, "div");
        builder.AddAttribute(411, "class", "t-lg fw-700 mt-2");
        // Uses the identity kept from the PIN step, because the clock result is not read for a
        // name.
        builder.AddContent(412, _who?.Employee.Name);
        builder.CloseElement();

        builder.OpenElement(413, "div");
        builder.AddAttribute(414, "class", "t-base mt-1");
        builder.AddContent(415, result.Message);
        builder.CloseElement();

        // Collects the types of exceptions on the entry that have no resolved time. When there is
        // no entry the list is null, and the pattern below skips the notice.
        var openExceptions = result.Entry?.Exceptions
            .Where(x => !x.ResolvedAt.HasValue)
            .Select(x => x.Type)
            .ToList();
        if (openExceptions is { Count: > 0 })
        {
            builder.OpenElement(416, "div");
            builder.AddAttribute(417, "class", "t-sm c-warning mt-2");
            builder.AddContent(418, "Your manager will double-check this one (");
            builder.AddContent(419, string.Join(", ", openExceptions));
            builder.AddContent(420, ")");
            builder.CloseElement();
        }

        builder.OpenElement(421, "div");
        builder.AddAttribute(422, "class", "t-xs faint mt-3");
        builder.AddContent(423, "Back to the start in ");
        // Redrawn on each timer tick, so the number counts down on screen.
        builder.AddContent(424, _countdown);
        builder.AddContent(425, " s");
        builder.CloseElement();

        builder.OpenElement(426, "button");
        builder.AddAttribute(427, "type", "button");
        builder.AddAttribute(428, "class", "pos-btn pos-btn--block mt-2");
        builder.AddAttribute(429, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        builder.AddContent(430, "Done");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders nothing when there is no error. Otherwise it opens a region so its inner sequence
    /// numbers start again at 0 and cannot clash with the caller's.
    /// </summary>
    private void RenderError(RenderTreeBuilder builder, int sequence)
    {
        if (_error is null)
            return;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pos-alert pos-alert--danger mt-3");
        builder.AddAttribute(2, "role", "alert");
        builder.AddContent(3, _error);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Uses a region for the same reason as RenderError. The class string ends in a space, so the
    /// loading class can be added to it directly. While busy, the button is also disabled, which
    /// stops a second action being sent during a call.
    /// </summary>
    private void ActionButton(RenderTreeBuilder builder, int sequence, string cssClass, string icon, string label, ClockAction action)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass + (_busy ? "pos-btn--loading" : ""));
        builder.AddAttribute(3, "disabled", _busy);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Do(action)));
        Icon(builder, 5, icon, 18);
        builder.AddContent(10, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Takes up to four sequence numbers starting at the one given; callers leave at least that
    /// much room before their next number.
    /// </summary>
    private static void Icon(RenderTreeBuilder builder, int sequence, string name, int size, string? cssClass = null)
    {
        builder.OpenComponent<PosIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        if (cssClass is not null)
            builder.AddComponentParameter(sequence + 3, "Class", cssClass);
        builder.CloseComponent();
    }

    private void AddDigit(string digit)
    {
        // Input stops at eight digits; further key presses are ignored.
        if (_number.Length < 8)
            _number += digit;
    }

    private void DeleteDigit()
    {
        // Removes the last character with a range and does nothing when the number is already
        // empty.
        if (_number.Length > 0)
            _number = _number[..^1];
    }

    private async Task Identify(string pin)
    {
        // The PIN is stored before the call so Do can send it again with the chosen action.
        _busy = true; _error = null; _pin = pin;
        try
        {
            // A missing shop id is sent as an empty string rather than stopping the request.
            var r = await Api.KioskIdentifyAsync(new KioskIdentifyRequest(Session.ShopId ?? "", _number, pin));
            if (r.Success && r.Data is not null)
            {
                _who = r.Data;
                _step = Step.Action;
            }
            else
            {
                // A failed response with no message falls back to the generic wrong-credentials
                // text. The pad is reset so the PIN can be typed again.
                _error = r.Message ?? "Employee number or PIN is wrong.";
                _pad?.Reset(failed: true);
            }
        }
        catch (Refit.ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            _error = "Employee number or PIN is wrong.";
            _pad?.Reset(failed: true);
        }
        catch (Refit.ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            _error = "Clocking is not switched on for this shop. Ask the owner to enable Brightline Timesheets.";
        }
        catch (Refit.ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            _error = "Too many tries. Wait a minute and try again.";
        }
        catch (Exception)
        {
            _error = "Could not reach the server. Check the internet and try again.";
        }
        finally { _busy = false; }
    }

    private async Task Do(ClockAction action)
    {
        _busy = true; _error = null;
        try
        {
            // Sends the number and PIN from the earlier steps, the action, the device id, a new
            // random id for each call, and the current UTC time.
            var r = await Api.KioskClockAsync(new KioskClockRequest(
                Session.ShopId ?? "", _number, _pin, action,
                _deviceId ??= await Device.GetOrCreateDeviceIdAsync(),
                Guid.NewGuid().ToString("N"),
                DateTime.UtcNow));
            if (r.Success && r.Data is not null)
            {
                _result = r.Data;
                _step = Step.Done;
                // The countdown starts only after the step changes to Done, so the Done screen is
                // the one that counts down.
                StartCountdown();
            }
            else
            {
                // A failed response keeps the person on the Action step with the error shown, so
                // they can pick again.
                _error = r.Message ?? "That did not work.";
            }
        }
        catch (Refit.ApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            // The server's in-sequence rule — the message is already written for the person at the till.
            try
            {
                // Reads the 409 body as JSON and shows its "message" property. A body with no such
                // property, or one that is not valid JSON, falls back to the generic text.
                var doc = JsonDocument.Parse(ex.Content ?? "{}");
                _error = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString() : "That did not work.";
            }
            catch { _error = "That did not work."; }
        }
        catch (Exception)
        {
            _error = "Could not reach the server. Check the internet and try again.";
        }
        finally { _busy = false; }
    }

    private void StartCountdown()
    {
        // The timer fires first after one second and then every second. Starting at 6, the sixth
        // tick brings the count to 0 and calls Reset, about six seconds after the result appears.
        _countdown = 6;
        // Disposes any earlier timer first, so only one timer is ever counting down.
        _timer?.Dispose();
        // The timer calls back on a thread-pool thread. InvokeAsync moves the work onto the
        // component's dispatcher before it changes fields or re-renders.
        _timer = new System.Threading.Timer(_ => InvokeAsync(() =>
        {
            if (--_countdown <= 0)
                Reset();
            StateHasChanged();
        }), null, 1000, 1000);
    }

    private void Reset()
    {
        // Stops the countdown timer first, so a tick after a manual reset cannot reset the page
        // again.
        _timer?.Dispose(); _timer = null;
        _step = Step.Number; _number = ""; _pin = "";
        _who = null; _result = null; _error = null;
        // Re-renders here as well, because Reset is also called from the timer callback, which is
        // not a UI event.
        StateHasChanged();
    }

    /// <summary>
    /// Takes the first character after trimming and turns it upper case; for example, "  ana" gives
    /// "A". A null, empty or blank name shows "?".
    /// </summary>
    private static string Initial(string? n) =>
        string.IsNullOrWhiteSpace(n) ? "?" : n.Trim()[..1].ToUpperInvariant();

    private static string StateText(AttendanceStatusDto s) => s.State switch
    {
        ClockState.ClockedIn => $"Clocked in since {s.OpenEntry?.ClockIn.ToLocalTime():HH:mm}",
        ClockState.OnBreak => "On a break",
        _ => "Clocked out",
    };

    /// <summary>
    /// Disposing the page stops any countdown still running, so its callbacks end with the page.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
