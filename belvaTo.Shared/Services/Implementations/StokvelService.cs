/*
 * Implements IStokvelService with a class body that declares no members.
 */
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class StokvelService : IStokvelService
{
}
