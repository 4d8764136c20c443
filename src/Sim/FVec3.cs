/*
 * Fixed-point 3D vector with componentwise add, subtract and scale; lengths use Fix.Sqrt, never
 * floats.
 */
namespace FluxWar.Sim
{
    public struct FVec3
    {
        public Fix X, Y, Z;
        public FVec3(Fix x, Fix y, Fix z) { X = x; Y = y; Z = z; }

        public static FVec3 operator +(FVec3 a, FVec3 b) => new FVec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static FVec3 operator -(FVec3 a, FVec3 b) => new FVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static FVec3 operator *(FVec3 a, Fix k) => new FVec3(a.X * k, a.Y * k, a.Z * k);
        /// <summary>
        /// Squares are taken on raw longs, so each component must stay under about 46,000 in
        /// magnitude.
        /// </summary>
        public Fix Length => Fix.Sqrt(X * X + Y * Y + Z * Z);
        /// Distance on the ground plane, which is what ranges and reach measure.
        public Fix FlatDist(FVec3 o) => Fix.Hypot(X - o.X, Z - o.Z);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
