namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// Supplies the device's friendly name to the mesh discovery announce +
/// pair-request messages.
///
/// Resolution order:
///   1. DeviceInfo.Name when populated
///   2. Manufacturer + Model (Android emulators often return "localhost")
///   3. "iNdex device" as the absolute fallback
/// </summary>
public sealed class MauiDeviceNameProvider : belvaTo.Shared.Sync.IDeviceNameProvider
{
    public string Name
    {
        get
        {
            try
            {
                var info = Microsoft.Maui.Devices.DeviceInfo.Current;
                var raw = info.Name;
                // "localhost" is treated like an empty name so emulators fall back to Manufacturer
                // and Model.
                if (string.IsNullOrWhiteSpace(raw) || raw == "localhost")
                    raw = $"{info.Manufacturer} {info.Model}";
                // If Manufacturer and Model are both empty this returns an empty string; the
                // fallback name is used only when an exception is thrown.
                return raw.Trim();
            }
            catch { return "iNdex device"; }
        }
    }
}
