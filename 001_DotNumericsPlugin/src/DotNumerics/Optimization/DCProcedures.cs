namespace DotNumerics.Optimization
{
    /// <summary>
    /// Procedures called by lbfgsb
    /// </summary>
    public delegate double OptMultivariateFunction(double[] X);

    /// <summary>
    /// Returns the gradient of the objective at X, with one entry per variable.
    /// </summary>
    public delegate double[] OptMultivariateGradient(double[] X);
}
