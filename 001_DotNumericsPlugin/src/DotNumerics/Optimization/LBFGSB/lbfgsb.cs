/*
 * Declares two enumerations with explicit values from zero: BFGSTask lists the task states of the
 * L-BFGS-B algorithm, and BFGSWord holds four short codes.
 */
namespace DotNumerics.Optimization.LBFGSB
{
    /// <summary>
    /// Tasks of the L-BFGS-B algorithm
    /// </summary>
    public enum BFGSTask
    {
        None = 0,
        RESTART = 1,
        WARNING = 2,
        START = 3,
        FG = 4,
        FG_LNSRCH = 5,
        FG_ST = 6,
        FG_START = 7,
        CPU = 8,
        NEW_X = 9,
        CONV = 10,
        ABNO = 11,
        ERROR = 12,
        STOP = 13
    }

    public enum BFGSWord
    {
        con = 0,
        bnd = 1,
        tnt = 2,
        aaa = 3
    }
}
