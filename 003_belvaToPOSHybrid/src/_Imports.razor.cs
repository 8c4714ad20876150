/*
 * Declares an empty _Imports class whose Execute method does nothing.
 */
namespace belvaTo.POS.Hybrid;

public class _Imports()
{
    protected void Execute()
    {
    }
}
