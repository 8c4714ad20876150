namespace belvaTo.POS.Hybrid;

/// <summary>The Linux head: starts the till through the platform host, as MainApplication does on Android.</summary>
public static class Program
{
    public static void Main(string[] args) => MauiHost.Run(MauiProgram.CreateMauiApp, args);
}
