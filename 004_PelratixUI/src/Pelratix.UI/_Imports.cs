/*
 * Declares an empty protected Execute method on the partial _Imports class.
 */
namespace Pelratix.UI
{
    public partial class _Imports
    {
        protected void Execute()
        {
        }
    }
}
