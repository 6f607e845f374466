namespace DotNumerics.LinearAlgebra
{
    /// <summary>
    /// A Column vector acts as n-by-1 and a Row vector as 1-by-n.
    /// </summary>
    public enum VectorType
    {
        /// <summary>
        /// Vector is column-oriented
        /// </summary>
        Column,

        /// <summary>
        /// Vector is row-oriented
        /// </summary>
        Row
    }
}
