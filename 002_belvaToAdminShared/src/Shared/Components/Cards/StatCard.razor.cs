/*
 * Renders a metric tile with an icon, a label, a value and, when ShowTrend is set, a signed
 * percentage compared with a named period. The chosen Color is turned into a palette CSS variable
 * and set as the custom property --stat-color on the root div, where stylesheet rules for the
 * stat-card classes can read it. Value is shown exactly as passed, while TrendValue is formatted
 * here: its sign picks the icon, the CSS class and the sign character, and its magnitude is
 * rounded to one decimal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;


namespace belvaTo.Admin.Shared.Shared.Components.Cards
{
    public class StatCard : ComponentBase
    {
        /// <summary>
        /// These two icons are chosen by the trend's sign. Each is passed to MudIcon as its Icon
        /// string.
        /// </summary>
        private const string TrendUpIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16.85 6.85l1.44 1.44-4.88 4.88-3.29-3.29c-.39-.39-1.02-.39-1.41 0l-6 6.01c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0L9.41 12l3.29 3.29c.39.39 1.02.39 1.41 0l5.59-5.58 1.44 1.44c.31.31.85.09.85-.35V6.5c.01-.28-.21-.5-.49-.5h-4.29c-.45 0-.67.54-.36.85z\"/>";
        private const string TrendDownIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16.85 17.15l1.44-1.44-4.88-4.88-3.29 3.29c-.39.39-1.02.39-1.41 0l-6-6.01c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L9.41 12l3.29-3.29c.39-.39 1.02-.39 1.41 0l5.59 5.58 1.44-1.44c.31-.31.85-.09.85.35v4.29c0 .28-.22.5-.5.5H17.2c-.44.01-.66-.53-.35-.84z\"/>";

        [Parameter] public string Class { get; set; } = "";
        /// <summary>
        /// The default icon is inline SVG markup. A caller may pass any other icon string that
        /// MudIcon accepts.
        /// </summary>
        [Parameter] public string Icon { get; set; } = """<g><rect fill="none" height="24" width="24"/><path d="M19,3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.1,3,19,3z M8,17L8,17c-0.55,0-1-0.45-1-1v-3 c0-0.55,0.45-1,1-1s1,0.45,1,1v3C9,16.55,8.55,17,8,17z M12,17L12,17c-0.55,0-1-0.45-1-1v-1c0-0.55,0.45-1,1-1s1,0.45,1,1v1 C13,16.55,12.55,17,12,17z M12,12c-0.55,0-1-0.45-1-1s0.45-1,1-1s1,0.45,1,1S12.55,12,12,12z M16,17L16,17c-0.55,0-1-0.45-1-1V8 c0-0.55,0.45-1,1-1s1,0.45,1,1v8C17,16.55,16.55,17,16,17z"/></g>""";
        [Parameter] public string Label { get; set; } = "";
        /// <summary>
        /// Value is a string, so the caller does all number formatting. The default shows "0".
        /// </summary>
        [Parameter] public string Value { get; set; } = "0";
        [Parameter] public Color Color { get; set; } = Color.Primary;
        [Parameter] public bool ShowTrend { get; set; } = false;
        [Parameter] public decimal TrendValue { get; set; } = 0;
        [Parameter] public string TrendPeriod { get; set; } = "month";

        /// <summary>
        /// Maps each named palette colour to its CSS variable. Dark maps to the primary text
        /// colour, and any unlisted value falls back to primary.
        /// </summary>
        private string _cssColor => Color switch
        {
            Color.Primary => "var(--mud-palette-primary)",
            Color.Secondary => "var(--mud-palette-secondary)",
            Color.Tertiary => "var(--mud-palette-tertiary)",
            Color.Success => "var(--mud-palette-success)",
            Color.Warning => "var(--mud-palette-warning)",
            Color.Error => "var(--mud-palette-error)",
            Color.Info => "var(--mud-palette-info)",
            Color.Dark => "var(--mud-palette-text-primary)",
            _ => "var(--mud-palette-primary)"
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "stat-card glass-card " + Class);
            // For example, Color.Success gives "--stat-color:var(--mud-palette-success)". This
            // replaces the whole style attribute, and only Class is open to the caller.
            builder.AddAttribute(2, "style", "--stat-color:" + _cssColor);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "stat-card-icon");
            // aria-hidden keeps the icon out of the accessibility tree, so assistive tools read
            // only the label and value text.
            builder.AddAttribute(5, "aria-hidden", "true");
            builder.OpenComponent<MudIcon>(6);
            builder.AddComponentParameter(7, "Icon", Icon);
            builder.CloseComponent();
            builder.CloseElement();

            // Literal whitespace between elements, as in source markup. It matters only for inline
            // spacing.
            builder.AddMarkupContent(8, "\n    ");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "stat-card-content");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "stat-label");
            builder.AddContent(13, Label);
            builder.CloseElement();

            builder.AddMarkupContent(14, "\n        ");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "stat-value");
            builder.AddContent(17, Value);
            builder.CloseElement();

            if (ShowTrend)
            {
                // Zero counts as rising, so a TrendValue of 0 shows the up icon, the positive
                // class and "+0.0%".
                var rising = TrendValue >= 0;

                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "stat-trend mt-2 " + (rising ? "positive" : "negative"));

                builder.OpenComponent<MudIcon>(20);
                builder.AddComponentParameter(21, "Icon", rising ? TrendUpIcon : TrendDownIcon);
                builder.AddComponentParameter(22, "Style", "font-size:14px");
                builder.CloseComponent();

                builder.AddMarkupContent(23, "\n                ");

                builder.OpenElement(24, "span");
                // The sign is drawn here as "+" or a Unicode minus, not a hyphen, so the number
                // that follows is the absolute value.
                builder.AddContent(25, rising ? "+" : "−");
                // F1 rounds to one decimal using the current culture's separator. For example,
                // -3.456 gives rising false, then "−", then 3.456 rounded to "3.5", so the text
                // reads "−3.5%".
                builder.AddContent(26, Math.Abs(TrendValue).ToString("F1"));
                builder.AddContent(27, "%");
                builder.CloseElement();

                builder.AddMarkupContent(28, "\n                ");

                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "trend-period");
                builder.AddContent(31, "vs last ");
                // TrendPeriod is inserted as-is after "vs last ", so the default "month" reads "vs
                // last month".
                builder.AddContent(32, TrendPeriod);
                builder.CloseElement();

                builder.CloseElement();
            }

            // The first call closes the content div and the second closes the root div. The trend
            // block above is nested inside the content.
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
