using belvaTo.Shared.Infrastructure;

namespace belvaTo.Admin.Mobile.Infrastructure;

/// <summary>
/// Where the admin app talks to the API: the BELVATO_API environment variable, then the address
/// saved on the device, then the cloud default.
/// </summary>
public sealed class ApiServerSetting : IApiServerSetting
{
    public const string Key = "admin_api_base_url";
    public const string Default = "https://api.till-cloud.example";

    public bool IsSupported => true;

    public string? Get()
    {
        try
        {
            var v = Preferences.Default.Get<string?>(Key, null);
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        catch { return null; }
    }

    public void Set(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) Preferences.Default.Remove(Key);
        else Preferences.Default.Set(Key, url.Trim().TrimEnd('/'));
    }

    public string Effective =>
        (Environment.GetEnvironmentVariable("BELVATO_API") is { Length: > 0 } env ? env : Get() ?? Default).TrimEnd('/');
}
