/*
 * Builds the MudBlazor theme for the POS hybrid app. It pairs a light palette and a dark palette
 * with shared typography and one corner radius. The theme itself does not choose which palette is
 * shown. The light palette puts a near-black primary on cream backgrounds, with white contrast
 * text on every accent colour. The dark palette switches the primary to the logo orange on navy
 * surfaces, with dark contrast text on its lighter accents. Palette entries not set here keep the
 * library's defaults.
 */
using MudBlazor;

namespace belvaTo.POS.Hybrid;

/// <summary>POS MudBlazor theme derived from the Black/Orange/Cream logo.</summary>
public static class PosTheme
{
    /// <summary>
    /// The property is expression-bodied, so every read builds a fresh MudTheme; a caller that
    /// mutates its copy does not change what later reads return. Disabled text is the primary text
    /// colour at reduced alpha: light rgba(24,24,27,.40) is #18181B at 40%, and dark
    /// rgba(230,237,245,.38) is #E6EDF5 at 38%. The light palette leaves ActionDisabled,
    /// TableHover, Skeleton and OverlayDark unset, so they keep PaletteLight defaults. Body and
    /// button text are fixed at 13px, while H4 to H6 use rem and so scale with the root font size.
    /// </summary>
    public static MudTheme Default => new()
    {
        PaletteLight = new PaletteLight
        {
            Primary = "#18181B",
            PrimaryDarken = "#000000",
            PrimaryLighten = "#3F3F46",
            PrimaryContrastText = "#FFFFFF",
            Secondary = "#5E5E66",
            SecondaryContrastText = "#FFFFFF",
            Tertiary = "#0F766E",
            TertiaryContrastText = "#FFFFFF",
            Success = "#047857",
            SuccessContrastText = "#FFFFFF",
            Warning = "#B45309",
            WarningContrastText = "#FFFFFF",
            Error = "#C62828",
            ErrorContrastText = "#FFFFFF",
            Info = "#1D4ED8",
            InfoContrastText = "#FFFFFF",
            Background = "#FFFCF8",
            BackgroundGray = "#F6F1EB",
            Surface = "#FFFFFF",
            DrawerBackground = "#FFFCF8",
            AppbarBackground = "#FFFCF8",
            AppbarText = "#18181B",
            DrawerText = "#18181B",
            TextPrimary = "#18181B",
            TextSecondary = "#5E5E66",
            TextDisabled = "rgba(24,24,27,.40)",
            ActionDefault = "#52525B",
            LinesDefault = "#E8E2DA",
            LinesInputs = "#C9C2B8",
            TableLines = "#F1EDE8",
            Divider = "#F1EDE8",
            HoverOpacity = 0.04,
        },
        PaletteDark = new PaletteDark
        {
            Primary = "#FF7A1A",          // logo orange (readable in dark)
            PrimaryDarken = "#E86A0C",
            PrimaryLighten = "#FF9A4D",
            PrimaryContrastText = "#0A1929",
            Secondary = "#A3B3C7",
            SecondaryContrastText = "#0A1929",
            Tertiary = "#2DD4BF",
            TertiaryContrastText = "#0A1929",
            Success = "#34D399",
            SuccessContrastText = "#052E1C",
            Warning = "#FBBF24",
            WarningContrastText = "#2A1A00",
            Error = "#F87171",
            ErrorContrastText = "#2B0A0A",
            Info = "#60A5FA",
            InfoContrastText = "#0A1929",
            Background = "#0A1929",
            BackgroundGray = "#0D2037",
            Surface = "#0F2744",
            DrawerBackground = "#0F2744",
            AppbarBackground = "#0F2744",
            AppbarText = "#E6EDF5",
            DrawerText = "#E6EDF5",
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
            Divider = "#1B3558",
            Skeleton = "rgba(255,255,255,.08)",
            OverlayDark = "rgba(3,10,20,.70)",
        },
        Typography = new Typography
        {
            Default = new DefaultTypography
            {
                FontFamily = new[] { "Inter", "system-ui", "-apple-system", "Segoe UI", "sans-serif" },
                FontSize = "13px"
            },
            Button = new ButtonTypography
            {
                FontFamily = new[] { "Inter", "system-ui", "sans-serif" },
                FontWeight = "600",
                TextTransform = "none",
                FontSize = "13px"
            },
            H4 = new H4Typography
            {
                FontFamily = new[] { "Inter", "system-ui", "sans-serif" },
                FontWeight = "700",
                FontSize = "1.5rem"
            },
            H5 = new H5Typography
            {
                FontFamily = new[] { "Inter", "system-ui", "sans-serif" },
                FontWeight = "700",
                FontSize = "1.25rem"
            },
            H6 = new H6Typography
            {
                FontFamily = new[] { "Inter", "system-ui", "sans-serif" },
                FontWeight = "600",
                FontSize = "1rem"
            }
        },
        LayoutProperties = new LayoutProperties { DefaultBorderRadius = "12px" }
    };
}
