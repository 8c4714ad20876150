namespace belvaTo.POS.Hybrid;

/// <summary>The till application: the till's window, and the customer display where the till is set up for one.</summary>
public partial class App : Application
{
    public App() => InitializeComponent();

    protected override Window CreateWindow(IActivationState? activationState) => new(new MainPage()) { Title = "Till" };

    protected override void OnStart() => CustomerDisplayPage.AutoOpenIfConfigured();
}
