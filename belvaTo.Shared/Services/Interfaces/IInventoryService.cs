namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Stock levels and movements.</summary>
public interface IInventoryService
{
}
