using Microsoft.Extensions.DependencyInjection;

namespace belvaTo.Shared.Services.Push;

/// <summary>The platform's push channel (FCM, APNs, WNS).</summary>
public interface IPlatformPushDispatcher
{
    /// <summary>Registers this device for staff push, tagged with the app's platform and version.</summary>
    void Start(string platform, string appVersion);
}

/// <summary>
/// Starts the platform's push channel once the container is built. A platform without one
/// registers no <see cref="IPlatformPushDispatcher"/>, and its staff get no push.
/// </summary>
public sealed class StaffPushRegistrar(IServiceProvider services)
{
    public string Platform { get; set; } = "";
    public string AppVersion { get; set; } = "";

    public void Start() => services.GetService<IPlatformPushDispatcher>()?.Start(Platform, AppVersion);
}
