/*
 * Declares the callback shapes for the ODE code: a right-hand side that returns derivatives, a
 * Jacobian that returns a matrix, and a per-point callback.
 */
using System;
using DotNumerics.LinearAlgebra;

namespace DotNumerics.ODE
{
    public enum ErrorToleranceEnum
    {
        Scalar = 0,
        Array = 1
    }

    ///<summary>Type expression for Ordinary Differential Equation(ODE) solvers</summary>
    public delegate double[] OdeFunction(double t, double[] y, object obj);

    public delegate double[,] OdeJacobian(double t, double[] y, object obj);

    public delegate void OdeSolution(double t, double[] y, object obj);
}
