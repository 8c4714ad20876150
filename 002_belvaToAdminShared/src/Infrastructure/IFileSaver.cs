namespace belvaTo.Admin.Shared.Infrastructure;

/// <summary>Saves a file the user asked for (a statement, a report) where the device keeps downloads.</summary>
public interface IFileSaver
{
    Task SaveAsync(string fileName, string contentType, byte[] data);
}
