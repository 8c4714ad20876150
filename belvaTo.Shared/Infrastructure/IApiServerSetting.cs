namespace belvaTo.Shared.Infrastructure;

/// <summary>The API address this device talks to, for pages that show or change it.</summary>
public interface IApiServerSetting
{
    /// <summary>False where the address can't be changed on this device.</summary>
    bool IsSupported { get; }

    /// <summary>The saved address, or null for the default.</summary>
    string? Get();

    /// <summary>Saves the address; null or blank restores the default.</summary>
    void Set(string? url);

    /// <summary>The address in effect.</summary>
    string Effective { get; }
}
