/*
 * Holds a quadric error function as a 3x3 matrix a, a vector b and a scalar c. At a point v it
 * evaluates |vᵀav + 2b·v + c|. Quadrics built from planes can be summed with Add and weighted with
 * Scale. Minimum then solves for the point where the summed error is least, returning null when
 * the matrix is close to singular. Matrix3x3 and Double3 are value types, so assigning them copies
 * their values.
 */
using Calbedex.Shared.Geometry3D;
using SlimDX;
using System;

namespace VConfigData.Graphics3D.Reducer
{
    public class Quadric
    {
        public struct Matrix3x3
        {
            /// <summary>
            /// Row-major storage: M12 is row 1, column 2. Minimum reads only the upper triangle, so
            /// it relies on the matrix being symmetric.
            /// </summary>
            public double M11;
            public double M12;
            public double M13;
            public double M21;
            public double M22;
            public double M23;
            public double M31;
            public double M32;
            public double M33;

            public Matrix3x3(double[] values)
            {
                this.M11 = values[0];
                this.M12 = values[1];
                this.M13 = values[2];
                this.M21 = values[3];
                this.M22 = values[4];
                this.M23 = values[5];
                this.M31 = values[6];
                this.M32 = values[7];
                this.M33 = values[8];
            }

            public static Quadric.Matrix3x3 operator +(Quadric.Matrix3x3 a, Quadric.Matrix3x3 b)
            {
                Quadric.Matrix3x3 matrix3x;
                double[] values = new double[] { a.M11 + b.M11, a.M12 + b.M12, a.M13 + b.M13, a.M21 + b.M21, a.M22 + b.M22, a.M23 + b.M23, a.M31 + b.M31, a.M32 + b.M32, a.M33 + b.M33 };
                matrix3x = new Quadric.Matrix3x3(values);
                return matrix3x;
            }

            public static Quadric.Matrix3x3 operator *(Quadric.Matrix3x3 a, double s)
            {
                Quadric.Matrix3x3 matrix3x;
                double[] values = new double[] { a.M11 * s, a.M12 * s, a.M13 * s, a.M21 * s, a.M22 * s, a.M23 * s, a.M31 * s, a.M32 * s, a.M33 * s };
                matrix3x = new Quadric.Matrix3x3(values);
                return matrix3x;
            }

            public void Add(ref Quadric.Matrix3x3 a)
            {
                this.M11 = this.M11 + a.M11;
                this.M12 = this.M12 + a.M12;
                this.M13 = this.M13 + a.M13;
                this.M21 = this.M21 + a.M21;
                this.M22 = this.M22 + a.M22;
                this.M23 = this.M23 + a.M23;
                this.M31 = this.M31 + a.M31;
                this.M32 = this.M32 + a.M32;
                this.M33 = this.M33 + a.M33;
            }

            public void Scale(double s)
            {
                this.M11 = this.M11 * s;
                this.M12 = this.M12 * s;
                this.M13 = this.M13 * s;
                this.M21 = this.M21 * s;
                this.M22 = this.M22 * s;
                this.M23 = this.M23 * s;
                this.M31 = this.M31 * s;
                this.M32 = this.M32 * s;
                this.M33 = this.M33 * s;
            }
        }

        private Quadric.Matrix3x3 a;

        private Double3 b;

        private double c;

        public Quadric()
        {
            this.c = 0;
        }

        /// <summary>
        /// The matrix and vector are structs, so the new quadric is independent of q.
        /// </summary>
        public Quadric(Quadric q)
        {
            this.a = q.a;
            this.b = q.b;
            this.c = q.c;
        }

        public Quadric(Quadric.Matrix3x3 a, Double3 b, double c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }

        /// <summary>
        /// Builds the quadric of the plane ax+by+cz+d=0 as a = nnᵀ, b = d·n and c = d², so its
        /// error is (a·x+b·y+c·z+d)². For example, the plane z=0 given as (0,0,1,0) gives an error
        /// of 9 at the point (1,2,3).
        /// </summary>
        public Quadric(double a, double b, double c, double d)
        {
            this.a.M11 = a * a;
            this.a.M21 = a * b;
            this.a.M31 = a * c;
            this.a.M12 = b * a;
            this.a.M22 = b * b;
            this.a.M32 = b * c;
            this.a.M13 = c * a;
            this.a.M23 = c * b;
            this.a.M33 = c * c;
            this.b.X = a * d;
            this.b.Y = b * d;
            this.b.Z = c * d;
            this.c = d * d;
        }

        /// <summary>
        /// Summing component-wise makes the error of the sum equal the sum of the two errors at any
        /// point, as long as neither error is negative before the absolute value.
        /// </summary>
        public void Add(Quadric q)
        {
            this.a.Add(ref q.a);
            this.b = this.b + q.b;
            this.c = this.c + q.c;
        }

        public void Clear()
        {
            this.a.M11 = 0;
            this.a.M12 = 0;
            this.a.M13 = 0;
            this.a.M21 = 0;
            this.a.M22 = 0;
            this.a.M23 = 0;
            this.a.M31 = 0;
            this.a.M32 = 0;
            this.a.M33 = 0;
            this.b = Double3.Zero;
            this.c = 0;
        }

        /// <summary>
        /// Uses exact comparison with zero, so tiny rounding residues count as non-zero.
        /// </summary>
        public bool IsZero()
        {
            return this.c == 0 && this.b.X == 0 && this.b.Y == 0 && this.b.Z == 0 &&
                this.a.M11 == 0 && this.a.M12 == 0 && this.a.M13 == 0 &&
                this.a.M21 == 0 && this.a.M22 == 0 && this.a.M23 == 0 &&
                this.a.M31 == 0 && this.a.M32 == 0 && this.a.M33 == 0;
        }

        /// <summary>
        /// Same formula as the Double3 overload, but the result is narrowed to float.
        /// </summary>
        public float Error(Vector3 v3)
        {
            double d;
            Double3 d3 = v3.ToDouble3();
            Double3 d31 = this.Transform3x3(d3, ref this.a);
            d = Double3.Dot(d31, d3) + 2 * Double3.Dot(this.b, d3) + this.c;
            return (float)Math.Abs(d);
        }

        public double Error(Double3 v)
        {
            Double3 d = this.Transform3x3(v, ref this.a);
            double d1 = Double3.Dot(d, v) + 2 * Double3.Dot(this.b, v) + this.c;
            return Math.Abs(d1);
        }

        /// <summary>
        /// Computes cofactors from the upper triangle and the determinant by expanding along the
        /// first row. It returns null when |det| ≤ 0.01 or det is NaN. Otherwise the cofactors are
        /// divided by |det|, which for a positive determinant gives a⁻¹. The result is -a⁻¹b, where
        /// the error's gradient 2av + 2b is zero. For example, with a = identity and b = (-1,-2,-3)
        /// the result is (1,2,3).
        /// </summary>
        public Double3? Minimum()
        {
            Double3? nullable;
            double d = this.a.M22 * this.a.M33 - this.a.M23 * this.a.M23;
            double d1 = this.a.M13 * this.a.M23 - this.a.M12 * this.a.M33;
            double d2 = this.a.M12 * this.a.M23 - this.a.M13 * this.a.M22;
            double d3 = this.a.M11 * d + this.a.M12 * d1 + this.a.M13 * d2;
            if (d3 < 0)
            {
                d3 = -d3;
            }
            // The negated comparison also sends NaN determinants to the null branch.
            if (!(d3 > 0.01))
            {
                nullable = null;
                return nullable;
            }
            double num1 = 1 / d3;
            d = d * num1;
            d1 = d1 * num1;
            d2 = d2 * num1;
            double d4 = (this.a.M12 * this.a.M13 - this.a.M11 * this.a.M23) * num1;
            double d5 = (this.a.M11 * this.a.M33 - this.a.M13 * this.a.M13) * num1;
            double d6 = (this.a.M11 * this.a.M22 - this.a.M12 * this.a.M12) * num1;
            Quadric.Matrix3x3 matrix3x;
            matrix3x.M11 = d;
            matrix3x.M12 = d1;
            matrix3x.M13 = d2;
            matrix3x.M21 = d1;
            matrix3x.M22 = d5;
            matrix3x.M23 = d4;
            matrix3x.M31 = d2;
            matrix3x.M32 = d4;
            matrix3x.M33 = d6;
            Double3 d7 = this.Transform3x3(this.b, ref matrix3x);
            d7 = -d7;
            nullable = new Double3?(d7);
            return nullable;
        }

        public void Scale(double s)
        {
            this.a.Scale(s);
            this.b = this.b * s;
            this.c = this.c * s;
        }

        public void Set(Quadric q)
        {
            this.a = q.a;
            this.b = q.b;
            this.c = q.c;
        }

        public void Set(Quadric.Matrix3x3 a, Double3 b, double c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }

        /// <summary>
        /// Multiplies v as a column vector by m, with each output component being a row dot v.
        /// </summary>
        private Double3 Transform3x3(Double3 v, ref Quadric.Matrix3x3 m)
        {
            return new Double3(v.X * m.M11 + v.Y * m.M12 + v.Z * m.M13, v.X * m.M21 + v.Y * m.M22 + v.Z * m.M23, v.X * m.M31 + v.Y * m.M32 + v.Z * m.M33);
        }
    }
}
