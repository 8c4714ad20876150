// Stands in for the members of CommunityToolkit.Maui and ZXing.Net.Maui that the apps call; neither package is served.
// Their controls need a screen or a camera, so registration passes the builder through.

namespace CommunityToolkit.Maui
{
    /// <summary>Registration of the MAUI Community Toolkit.</summary>
    public static class AppBuilderExtensions
    {
        /// <summary>Passes the builder through.</summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace ZXing.Net.Maui.Controls
{
    /// <summary>Registration of the ZXing camera barcode reader.</summary>
    public static class AppHostBuilderExtensions
    {
        /// <summary>Passes the builder through: there is no camera.</summary>
        public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
    }
}
