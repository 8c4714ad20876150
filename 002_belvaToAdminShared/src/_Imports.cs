/*
 * Declares a class whose one protected method, Execute, has an empty body.
 */
namespace belvaTo.Admin.Shared;

public class _Imports
{
    protected void Execute()
    {
    }
}
