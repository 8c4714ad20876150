/*
 * Defines the admin shell's MudBlazor themes: a default look with light and dark palettes,
 * typography and layout sizes, plus a green variant derived from it. Default builds a brand-new
 * theme on every read. The two static members each take an instance from it once, during static
 * initialization. Shop keeps one untouched copy, while BuildTimes takes another and overwrites its
 * primary colours, light neutrals and base font list. For returns one of those two cached
 * instances, so every caller asking with the same flag gets the same object.
 */
using MudBlazor;

namespace belvaTo.Admin.Shared
{
    /// <summary>
    /// Holds no state beyond the two cached themes. Anything that edits the object returned by For
    /// or Times changes it for every later caller, whereas Default always yields a fresh one.
    /// </summary>
    public static class AdminTheme
    {
        /// <summary>
        /// Expression-bodied, so each read allocates and fills a new theme; BuildTimes depends on
        /// this to edit its own copy without touching Shop. Sizes are in rem, so at a 16px root the
        /// 0.875rem body text is 14px and H1 is 36px, where -.02em spacing pulls letters 0.72px
        /// closer. The light disabled colours reuse TextPrimary (15,27,45 is #0F1B2D) at 40%, 30%
        /// and 8% alpha, and the dark palette does the same with #E6EDF5. Dark-mode contrast texts
        /// are dark because those accents are light. H4 carries the same values as H3.
        /// </summary>
        public static MudTheme Default => new MudTheme
        {
            PaletteLight = new PaletteLight
            {
                Primary = "#C44700",
                PrimaryDarken = "#A33B00",
                PrimaryLighten = "#FF6B00",
                PrimaryContrastText = "#FFFFFF",
                Secondary = "#0369A1",
                SecondaryContrastText = "#FFFFFF",
                Tertiary = "#6D28D9",
                TertiaryContrastText = "#FFFFFF",
                Info = "#1D4ED8",
                InfoContrastText = "#FFFFFF",
                Success = "#047857",
                SuccessContrastText = "#FFFFFF",
                Warning = "#8A5A00",
                WarningContrastText = "#FFFFFF",
                Error = "#C62828",
                ErrorContrastText = "#FFFFFF",
                Dark = "#0F2744",
                DarkContrastText = "#FFFFFF",
                Background = "#F3F6FA",
                BackgroundGray = "#E8EDF4",
                Surface = "#FFFFFF",
                DrawerBackground = "#FFFFFF",
                DrawerText = "#334155",
                DrawerIcon = "#64748B",
                AppbarBackground = "#FFFFFF",
                AppbarText = "#0F1B2D",
                TextPrimary = "#0F1B2D",
                TextSecondary = "#475569",
                TextDisabled = "rgba(15,27,45,.40)",
                ActionDefault = "#475569",
                ActionDisabled = "rgba(15,27,45,.30)",
                ActionDisabledBackground = "rgba(15,27,45,.08)",
                LinesDefault = "#D5DEE8",
                LinesInputs = "#A9B7C8",
                TableLines = "#E3E9F0",
                TableHover = "rgba(15,39,68,.04)",
                TableStriped = "rgba(15,39,68,.02)",
                Divider = "#E3E9F0",
                DividerLight = "#EEF2F7",
                Skeleton = "rgba(15,39,68,.08)",
                OverlayDark = "rgba(10,25,41,.55)"
            },
            PaletteDark = new PaletteDark
            {
                Primary = "#FF7A1A",
                PrimaryDarken = "#E86A0C",
                PrimaryLighten = "#FF9A4D",
                PrimaryContrastText = "#0A1929",
                Secondary = "#38BDF8",
                SecondaryContrastText = "#0A1929",
                Tertiary = "#A78BFA",
                TertiaryContrastText = "#0A1929",
                Info = "#60A5FA",
                InfoContrastText = "#0A1929",
                Success = "#34D399",
                SuccessContrastText = "#052E1C",
                Warning = "#FBBF24",
                WarningContrastText = "#2A1A00",
                Error = "#F87171",
                ErrorContrastText = "#2B0A0A",
                Dark = "#0A1929",
                DarkContrastText = "#E6EDF5",
                Background = "#0A1929",
                BackgroundGray = "#0D2037",
                Surface = "#0F2744",
                DrawerBackground = "#0A1929",
                DrawerText = "#CBD5E1",
                DrawerIcon = "#94A3B8",
                AppbarBackground = "#0F2744",
                AppbarText = "#E6EDF5",
                TextPrimary = "#E6EDF5",
                TextSecondary = "#A3B3C7",
                TextDisabled = "rgba(230,237,245,.38)",
                ActionDefault = "#A3B3C7",
                ActionDisabled = "rgba(230,237,245,.30)",
                ActionDisabledBackground = "rgba(230,237,245,.08)",
                LinesDefault = "#1E3A5F",
                LinesInputs = "#3A5A82",
                TableLines = "#1B3558",
                TableHover = "rgba(255,255,255,.04)",
                TableStriped = "rgba(255,255,255,.02)",
                Divider = "#1B3558",
                DividerLight = "#163050",
                Skeleton = "rgba(255,255,255,.08)",
                OverlayDark = "rgba(3,10,20,.70)"
            },
            Typography = new Typography
            {
                Default = new DefaultTypography
                {
                    FontFamily = new[] { "Inter", "Segoe UI", "Roboto", "sans-serif" },
                    FontSize = "0.875rem",
                    FontWeight = "400",
                    LineHeight = "1.5",
                    LetterSpacing = "normal"
                },
                H1 = new H1Typography
                {
                    FontSize = "2.25rem",
                    FontWeight = "800",
                    LineHeight = "1.15",
                    LetterSpacing = "-.02em"
                },
                H2 = new H2Typography
                {
                    FontSize = "1.875rem",
                    FontWeight = "700",
                    LineHeight = "1.2",
                    LetterSpacing = "-.015em"
                },
                H3 = new H3Typography
                {
                    FontSize = "1.5rem",
                    FontWeight = "700",
                    LineHeight = "1.25",
                    LetterSpacing = "-.01em"
                },
                H4 = new H4Typography
                {
                    FontSize = "1.5rem",
                    FontWeight = "700",
                    LineHeight = "1.25",
                    LetterSpacing = "-.01em"
                },
                H5 = new H5Typography
                {
                    FontSize = "1.25rem",
                    FontWeight = "700",
                    LineHeight = "1.3",
                    LetterSpacing = "-.005em"
                },
                H6 = new H6Typography
                {
                    FontSize = "1rem",
                    FontWeight = "600",
                    LineHeight = "1.4",
                    LetterSpacing = "normal"
                },
                Subtitle1 = new Subtitle1Typography
                {
                    FontSize = "0.9375rem",
                    FontWeight = "600",
                    LineHeight = "1.45"
                },
                Subtitle2 = new Subtitle2Typography
                {
                    FontSize = "0.8125rem",
                    FontWeight = "600",
                    LineHeight = "1.45"
                },
                Body1 = new Body1Typography
                {
                    FontSize = "0.9375rem",
                    FontWeight = "400",
                    LineHeight = "1.55"
                },
                Body2 = new Body2Typography
                {
                    FontSize = "0.875rem",
                    FontWeight = "400",
                    LineHeight = "1.5"
                },
                Caption = new CaptionTypography
                {
                    FontSize = "0.75rem",
                    FontWeight = "500",
                    LineHeight = "1.45",
                    LetterSpacing = ".01em"
                },
                Overline = new OverlineTypography
                {
                    FontSize = "0.6875rem",
                    FontWeight = "700",
                    LineHeight = "1.4",
                    LetterSpacing = ".08em"
                },
                Button = new ButtonTypography
                {
                    FontSize = "0.875rem",
                    FontWeight = "600",
                    LineHeight = "1.5",
                    LetterSpacing = ".005em",
                    TextTransform = "none"
                }
            },
            LayoutProperties = new LayoutProperties
            {
                DrawerWidthLeft = "268px",
                DrawerMiniWidthLeft = "72px",
                AppbarHeight = "64px",
                DefaultBorderRadius = "10px"
            }
        };

        /// <summary>The theme a location's Admin shell should use.
        /// Times-only operators get the green skin; everyone else keeps the default theme.</summary>
        public static MudTheme For(bool timesOnly) => timesOnly ? Times : Shop;

        // The Times skin: a green primary in the roles the default theme fills with orange,
        // with the light neutrals retuned to match.
        public static MudTheme Times { get; } = BuildTimes();
        /// <summary>
        /// Captured once from Default and never edited here. It is declared after Times, and static
        /// initializers run in textual order, so BuildTimes must read Default rather than Shop,
        /// which would still be null while Times is being built.
        /// </summary>
        private static readonly MudTheme Shop = Default;

        /// <summary>
        /// Starts from a fresh Default and overwrites selected colours in place. Every value it
        /// leaves alone, such as the secondary, status and action colours, the typography sizes and
        /// the layout widths, stays as in the default theme.
        /// </summary>
        private static MudTheme BuildTimes()
        {
            // A new instance from the Default getter, separate from Shop's, so the edits below
            // cannot leak into the default skin.
            MudTheme t = Default;

            // Typed as the base Palette and edited through this variable; t is returned without
            // reassigning PaletteLight, so these writes have to reach the theme's own palette
            // object.
            Palette l = t.PaletteLight;
            l.Primary = "#065F46";
            l.PrimaryDarken = "#054C38";
            l.PrimaryLighten = "#16BA82";
            l.PrimaryContrastText = "#FFFFFF";
            // Beyond the primary, the light side retunes background, bar, text and line colours
            // toward green-grey; the default's disabled-text and hover rgba values are not
            // touched.
            l.Background = "#F3F8F5";
            l.BackgroundGray = "#E4EFEA";
            l.AppbarBackground = "#FAFCFB";
            l.DrawerBackground = "#FAFCFB";
            l.TextPrimary = "#0A1929";
            l.TextSecondary = "#33455B";
            l.AppbarText = "#0A1929";
            l.DrawerText = "#33455B";
            l.DrawerIcon = "#536479";
            l.LinesDefault = "#D3E3DB";
            l.TableLines = "#E1ECE6";
            l.Divider = "#E1ECE6";
            l.DividerLight = "#EAF3EE";

            // Only the four primary roles change in dark mode; background, surface and text
            // colours stay those of the default dark palette.
            Palette d = t.PaletteDark;
            d.Primary = "#16BA82";
            d.PrimaryDarken = "#0E9F6E";
            d.PrimaryLighten = "#A1E9CF";
            d.PrimaryContrastText = "#0A1929";

            Typography ty = t.Typography;
            // Puts Hanken Grotesk ahead of the default's list, keeping Inter and the system fonts
            // as fallbacks; the sizes and weights of the other styles are unchanged.
            ty.Default.FontFamily = new[] { "Hanken Grotesk", "Inter", "Segoe UI", "Roboto", "sans-serif" };

            // Assigned once to Times, so this instance is shared by every For(true) call.
            return t;
        }
    }
}
