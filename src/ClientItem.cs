/*
 * Declares a public class with no members, so it holds no data and does nothing.
 */
namespace PriveLix
{
    public class ClientItem
    {
    }
}
