/*
 * Declares an empty public class with no members or behavior.
 */
namespace MIREREN
{
    public class CallBackThread
    {
    }
}
