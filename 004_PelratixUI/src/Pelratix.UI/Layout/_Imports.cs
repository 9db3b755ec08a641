/*
 * Declares _Imports, whose single Execute method has an empty body.
 */
namespace Pelratix.UI.Layout;

public class _Imports
{
    protected void Execute()
    {
    }
}
