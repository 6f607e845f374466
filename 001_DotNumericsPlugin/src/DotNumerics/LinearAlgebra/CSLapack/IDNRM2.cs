namespace DotNumerics.LinearAlgebra.CSLapack
{
    /// <summary>
    ///  DNRM2 returns the euclidean norm of a vector via the function
    ///  name, so that
    ///
    ///     DNRM2 := sqrt( x'*x ).
    /// </summary>
    public interface IDNRM2
    {
        /// <summary>
        /// Reads N elements of X, starting at offset_x and stepping by INCX.
        /// </summary>
        double Run(int N, double[] X, int offset_x, int INCX);
    }
}
