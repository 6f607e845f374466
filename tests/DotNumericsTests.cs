/*
 * Exercises the DotNumerics plug-in's matrix and ODE functions by evaluating SMath expressions and
 * comparing them with hand-worked or closed-form results. Data holds the shared definitions; Eval
 * prepends them and turns the result into a double grid, and Near compares grids element-wise to
 * 1e-8. The solver tests pass a right-hand-side function plus optional AbsTol/RelTol definitions
 * and check every output row against sin/cos, an exponential or a stiff exact solution. Malformed
 * input must throw, with the messages shown.
 */
using System;
using System.Linq;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using Xunit;

namespace Tests
{
    public class DotNumericsTests
    {
        public DotNumericsTests() => Sheet.Load(new DotNumericsPlugin.Plugin());

        /// <summary>
        /// The mat arguments list elements row by row, then the row and column counts. So A is
        /// [[2,1],[1,3]], B is the column [3,5], C is [[1,1],[1,2],[1,3]] and y is [1,2,2].
        /// </summary>
        static readonly string[] Data = { "A:mat(2;1;1;3;2;2)", "B:mat(3;5;2;1)", "C:mat(1;1;1;2;1;3;3;2)", "y:mat(1;2;2;3;1)" };

        static double[,] Eval(string expr, params string[] more) => Sheet.Values(Sheet.Eval(expr, Data.Concat(more).ToArray()));

        [Fact]
        public void MatrixInverse() => Near(new[,] { { 0.6, -0.2 }, { -0.2, 0.4 } }, Eval("dn_MatrixInverse(A)"));

        [Fact]
        public void LinAlgSolve() => Near(new[,] { { 0.8 }, { 1.4 } }, Eval("dn_LinAlgSolve(A;B)"));

        [Theory]
        [InlineData("dn_LinAlgLLS_COF")]
        [InlineData("dn_LinAlgLLS_QRorLQ")]
        [InlineData("dn_LinAlgLLS_SVD")]
        public void LeastSquaresTallAndMinimumNormWide(string name)
        {
            // Tall case: CᵀC = [[3,6],[6,14]] and Cᵀy = [5,11], which give x = [4/6, 3/6] = [2/3,
            // 0.5].
            Near(new[,] { { 2.0 / 3 }, { 0.5 } }, Eval(name + "(C;y)"));
            // Wide case: one equation x1 + x2 = 2; its minimum-norm solution is [1,1].
            Near(new[,] { { 1.0 }, { 1.0 } }, Eval(name + "(mat(1;1;1;2);mat(2;1;1))"));
        }

        [Fact]
        public void LinAlgSVDReproducesA()
        {
            var parts = (TMatrix)Sheet.Eval("dn_LinAlgSVD(A)", Data);
            // The result is a column of three matrices read in the order S, U, V. V is transposed
            // by hand so that U·S·Vᵀ can be compared with A.
            TNumber s = parts.unit[0, 0], u = parts.unit[1, 0], v = parts.unit[2, 0];
            var vt = (TMatrix)v;
            var transposed = new TNumber[2, 2];
            for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) transposed[i, j] = vt.unit[j, i];
            Near(new[,] { { 2.0, 1 }, { 1, 3 } }, Sheet.Values(u * s * new TMatrix(transposed)));
        }

        [Fact]
        public void LinAlgEigenvaluesRealAndComplex()
        {
            var rotation = (TMatrix)Sheet.Eval("dn_LinAlgEigenvalues(mat(0;1;-1;0;2;2))");
            // [[0,1],[−1,0]] has eigenvalues ±i, expected with imaginary parts +1 then −1. A's
            // eigenvalues, trace 5 and determinant 5, are (5 ∓ √5)/2 ≈ 1.381966 and 3.618034.
            Assert.Equal(new[] { 1.0, -1.0 }, new[] { rotation.unit[0, 0], rotation.unit[1, 0] }.Select(x => ((TComplex)x.obj).Im));
            Near(new[,] { { 1.381966011 }, { 3.618033989 } }, Eval("dn_LinAlgEigenvalues(A)"));
        }

        [Fact]
        public void LinAlgEigenvectorsSolveAvEqualsLambdaV()
        {
            foreach (var a in new[] { "A", "mat(0;1;-1;0;2;2)" })
            {
                var vectors = (TMatrix)Sheet.Eval($"dn_LinAlgEigenvectors({a})", Data);
                var values = (TMatrix)Sheet.Eval($"dn_LinAlgEigenvalues({a})", Data);
                var A = Sheet.Eval(a, Data);
                for (int j = 0; j < 2; j++)
                {
                    var v = new TMatrix(new[,] { { vectors.unit[0, j] }, { vectors.unit[1, j] } });
                    // Checks each eigenvector column j against its eigenvalue through A·v − λ·v.
                    // The residual is complex for the rotation matrix, so its size is taken with
                    // Complex.Abs.
                    var residual = (TMatrix)(A * v - values.unit[j, 0] * v);
                    Assert.All(residual.unit.Cast<TNumber>(), r => Assert.True(System.Numerics.Complex.Abs(Complex(r)) < 1e-9));
                }
            }
        }

        [Fact]
        public void NotAMatrixOrRowsDisagreeIsAnError()
        {
            Assert.ThrowsAny<Exception>(() => Sheet.Eval("dn_MatrixInverse(5)"));
            // B has 2 rows and the right-hand side has 3, so the solve must fail.
            Assert.ThrowsAny<Exception>(() => Sheet.Eval("dn_LinAlgSolve(A;mat(1;2;3;3;1))", Data));
        }

        [Fact]
        public void ListsTheFunctionsInTheSessionLanguage()
        {
            var infos = ((IPluginHandleEvaluation)PluginsManager.Plugins[0]).GetTermsHandled(SessionsManager.Current);
            Assert.Equal(12, infos.Length);
            Assert.Contains(infos, i => i.Text == "dn_MatrixInverse" && i.ArgsCount == 1 && i.Description == "( A ) calculate the inverse matrix.");
        }

        // The ODE solvers, each checked against the exact solution.
        const string Oscillator = "D(t;x):mat(el(x;2);-el(x;1);2;1)";
        /// <summary>
        /// y′ = −1000(y − cos t). The −1000 makes a fast decaying term that the stiff solvers must
        /// step through.
        /// </summary>
        const string Stiff = "S(t;y):mat(-1000*(el(y;1)-cos(t));1;1)";

        [Theory]
        [InlineData("dn_ExplicitRK45", 1e-5)]
        [InlineData("dn_AdamsMoulton", 1e-5)]
        [InlineData("dn_ExplicitRK45", 1e-8, "AbsTol:1e-10", "RelTol:1e-8")]
        [InlineData("dn_AdamsMoulton", 1e-8, "AbsTol:1e-10", "RelTol:1e-8")]
        public void NonstiffSolversGiveSinAndCos(string name, double tolerance, params string[] tolerances)
        {
            // The arguments are the initial state [0,1], t from 0 to 1, 10 steps and the system D.
            // With x1(0) = 0, x2(0) = 1 and x1′ = x2, x2′ = −x1, this gives x1 = sin t, x2 = cos
            // t, in 11 rows of t, x1, x2. AbsTol and RelTol, when defined, tighten the expected
            // error to 1e-8.
            var rows = Sheet.Values(Sheet.Eval(name + "(mat(0;1;2;1);0;1;10;D)", tolerances.Concat(new[] { Oscillator }).ToArray()));
            Assert.Equal(11, rows.GetLength(0));
            for (int i = 0; i < 11; i++)
            {
                Assert.Equal(0.1 * i, rows[i, 0], 9);
                Assert.Equal(Math.Sin(rows[i, 0]), rows[i, 1], tolerance);
                Assert.Equal(Math.Cos(rows[i, 0]), rows[i, 2], tolerance);
            }
        }

        [Theory]
        [InlineData("dn_GearsBDF")]
        [InlineData("dn_ImplicitRK5")]
        public void StiffSolversFollowTheSlowSolution(string name)
        {
            var rows = Sheet.Values(Sheet.Eval(name + "(mat(0;1;1);0;1;10;S)", Stiff));
            Assert.Equal(11, rows.GetLength(0));
            for (int i = 1; i < 11; i++)
            {
                // Solving y′ + 1000y = 1000 cos t with y(0) = 0 gives y = (cos t + 0.001 sin t −
                // e^(−1000t))/1.000001. Row 0 is skipped, since it is the initial state.
                double t = rows[i, 0], exact = (Math.Cos(t) + 0.001 * Math.Sin(t) - Math.Exp(-1000 * t)) / 1.000001;
                Assert.Equal(exact, rows[i, 1], 3);
            }
        }

        [Fact]
        public void InlineDefinitionAsSystem()
        {
            // The system is defined inside the call itself: y′ = −y, y(0) = 1, over [0,2] in 4
            // steps, so 5 rows following e^(−t).
            var rows = Sheet.Values(Sheet.Eval("dn_ExplicitRK45(mat(1;1;1);0;2;4;E(t;y):mat(-el(y;1);1;1))"));
            Assert.Equal(5, rows.GetLength(0));
            for (int i = 0; i < 5; i++) Assert.Equal(Math.Exp(-rows[i, 0]), rows[i, 1], 5);
        }

        [Fact]
        public void SystemMistakesAreErrors()
        {
            // An undefined system name, a function taking only t, and a 2-element initial state
            // for the 1-equation S each give their own message.
            Assert.Equal("Q not defined.", Assert.ThrowsAny<Exception>(() => Sheet.Eval("dn_ExplicitRK45(mat(1;1;1);0;2;4;Q)")).Message);
            Assert.Contains("required form", Assert.ThrowsAny<Exception>(() => Sheet.Eval("dn_AdamsMoulton(mat(1;1;1);0;2;4;F)", "F(t):mat(1;1;1)")).Message);
            Assert.Equal("ics size not equal the system size.", Assert.ThrowsAny<Exception>(() => Sheet.Eval("dn_GearsBDF(mat(0;1;2;1);0;1;10;S)", Stiff)).Message);
        }

        static System.Numerics.Complex Complex(TNumber n) => n.obj is TComplex c ? new System.Numerics.Complex(c.Re, c.Im) : n.obj.ToDouble();

        static void Near(double[,] expected, double[,] actual)
        {
            Assert.Equal(expected.GetLength(0), actual.GetLength(0));
            Assert.Equal(expected.GetLength(1), actual.GetLength(1));
            // The element sequences are paired in the same row-major order, which is why the
            // shapes are checked first.
            Assert.All(expected.Cast<double>().Zip(actual.Cast<double>(), (e, a) => e - a), d => Assert.True(Math.Abs(d) < 1e-8));
        }
    }
}
