namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Staff shifts: open, close, read.</summary>
public interface IShiftService
{
}
