/*
 * Enumerates three receive modes, with explicit int values 0 through 2.
 */
namespace ISerialPorts
{
    public enum RxMode : int
    {
        Synchronous = 0,
        NewLine = 1,
        Timeout = 2
    }
}
