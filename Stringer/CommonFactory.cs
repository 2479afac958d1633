/*
 * Declares an empty class with nullable annotations switched on around it.
 */
namespace Stringer
{
    #nullable enable
    public class CommonFactory
    {
    }
    #nullable disable
}
