// Stand-in for the game's fixed-point maths library (BoplFixedMath): Fix and Vec2 with real arithmetic.
// Fix keeps its value in a double here; only the members the plug-in and the stand-in game use.
using System;

namespace BoplFixedMath
{
    public readonly struct Fix : IEquatable<Fix>, IComparable<Fix>
    {
        /// <summary>
        /// Holds a double, so sums, products and comparisons round as floating point does, unlike
        /// the fixed-point values of the maths library this type imitates, which keep results exact
        /// from step to step.
        /// </summary>
        private readonly double v;
        private Fix(double value) { v = value; }

        public static readonly Fix Zero = new Fix(0);
        public static readonly Fix One = new Fix(1);
        public static readonly Fix MaxValue = new Fix(2147483647.0);

        public static explicit operator Fix(double d) => new Fix(d);
        public static explicit operator Fix(long l) => new Fix(l);
        public static explicit operator float(Fix f) => (float)f.v;
        public static explicit operator double(Fix f) => f.v;

        public static Fix operator +(Fix a, Fix b) => new Fix(a.v + b.v);
        public static Fix operator -(Fix a, Fix b) => new Fix(a.v - b.v);
        public static Fix operator -(Fix a) => new Fix(-a.v);
        public static Fix operator *(Fix a, Fix b) => new Fix(a.v * b.v);
        public static Fix operator /(Fix a, Fix b) => new Fix(a.v / b.v);
        public static bool operator <(Fix a, Fix b) => a.v < b.v;
        public static bool operator >(Fix a, Fix b) => a.v > b.v;
        public static bool operator <=(Fix a, Fix b) => a.v <= b.v;
        public static bool operator >=(Fix a, Fix b) => a.v >= b.v;
        public static bool operator ==(Fix a, Fix b) => a.v == b.v;
        public static bool operator !=(Fix a, Fix b) => a.v != b.v;

        public static Fix Clamp(Fix x, Fix min, Fix max) => x < min ? min : x > max ? max : x;
        public static Fix Max(Fix a, Fix b) => a > b ? a : b;
        public static Fix Min(Fix a, Fix b) => a < b ? a : b;
        public static Fix Abs(Fix a) => new Fix(Math.Abs(a.v));
        public static Fix Sqrt(Fix a) => new Fix(Math.Sqrt(a.v));
        public static Fix Atan2(Fix y, Fix x) => new Fix(Math.Atan2(y.v, x.v));
        public static Fix Sin(Fix a) => new Fix(Math.Sin(a.v));
        public static Fix Cos(Fix a) => new Fix(Math.Cos(a.v));

        public bool Equals(Fix o) => v == o.v;
        public int CompareTo(Fix o) => v.CompareTo(o.v);
        public override bool Equals(object o) => o is Fix f && f.v == v;
        public override int GetHashCode() => v.GetHashCode();
        public override string ToString() => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct Vec2 : IEquatable<Vec2>
    {
        public Fix x, y;
        public Vec2(Fix x, Fix y) { this.x = x; this.y = y; }
        // The unit vector at an angle in radians.
        public Vec2(Fix angle) { x = Fix.Cos(angle); y = Fix.Sin(angle); }

        public static Vec2 zero => new Vec2(Fix.Zero, Fix.Zero);
        public static Vec2 right => new Vec2(Fix.One, Fix.Zero);
        public static Vec2 up => new Vec2(Fix.Zero, Fix.One);
        public static Vec2 down => new Vec2(Fix.Zero, -Fix.One);

        public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
        public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
        public static Vec2 operator -(Vec2 a) => new Vec2(-a.x, -a.y);
        public static Vec2 operator *(Vec2 a, Fix f) => new Vec2(a.x * f, a.y * f);
        public static Vec2 operator *(Fix f, Vec2 a) => new Vec2(a.x * f, a.y * f);
        public static Vec2 operator /(Vec2 a, Fix f) => new Vec2(a.x / f, a.y / f);
        public static bool operator ==(Vec2 a, Vec2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vec2 a, Vec2 b) => !(a == b);

        public static Fix Dot(Vec2 a, Vec2 b) => a.x * b.x + a.y * b.y;
        public static Fix SqrMagnitude(Vec2 a) => Dot(a, a);
        public static Fix Magnitude(Vec2 a) => Fix.Sqrt(SqrMagnitude(a));
        public static Fix Distance(Vec2 a, Vec2 b) => Magnitude(a - b);
        // Turned a quarter turn counter-clockwise, as multiplying by i.
        public static Vec2 MulByI(Vec2 a) => new Vec2(-a.y, a.x);
        public static Vec2 NormalizedSafe(Vec2 a)
        {
            Fix m = Magnitude(a);
            return m == Fix.Zero ? zero : a / m;
        }

        public bool Equals(Vec2 o) => this == o;
        public override bool Equals(object o) => o is Vec2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() * 31 + y.GetHashCode();
        public override string ToString() => "(" + x + ", " + y + ")";
    }
}
