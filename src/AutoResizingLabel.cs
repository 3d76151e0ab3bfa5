/*
 * Declares a Label subclass that adds no members or behavior.
 */
namespace QrXpress
{
    public class AutoResizingLabel : Label
    {
    }
}
