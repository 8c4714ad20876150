namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Stokvel group purchases.</summary>
public interface IStokvelService
{
}
