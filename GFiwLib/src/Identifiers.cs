/*
 * Numeric ids for products and MCUs, where zero means unknown.
 */
namespace GFiwLib
{
    public enum GPID : int
    {
        Unknown = 0,
        SOUL = 1,
    }

    public enum MCUID : int
    {
        Unknown = 0,
        L433 = 1,
        L433A = 2,
        F072 = 3,
    }
}
