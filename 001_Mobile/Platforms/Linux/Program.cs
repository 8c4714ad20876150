namespace belvaTo.Admin.Mobile;

/// <summary>The Linux head: starts the app through the platform host, as MainApplication does on Android.</summary>
public static class Program
{
    public static void Main(string[] args) => MauiHost.Run(MauiProgram.CreateMauiApp, args);
}
