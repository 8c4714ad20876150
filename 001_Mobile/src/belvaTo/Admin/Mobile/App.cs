namespace belvaTo.Admin.Mobile;

/// <summary>The MAUI application: one window whose page hosts the admin Blazor app.</summary>
public class App : Application
{
    protected override Window CreateWindow(IActivationState? activationState) => new(new MainPage()) { Title = "Admin" };
}
