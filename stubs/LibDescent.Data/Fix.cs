// Stand-in for the LibDescent.Data library: fixed-point numbers, vectors and matrices.
namespace LibDescent.Data
{
    /// <summary>
    /// A signed 16.16 fixed-point number; Value is the raw 32-bit value.
    /// </summary>
    public readonly record struct Fix(int Value)
    {
        public static implicit operator Fix(int value) => new(value << 16);
        internal static Fix FromDouble(double value) => new((int)Math.Round(value * 65536));
        internal double ToDouble() => Value / 65536.0;

        public static Fix operator +(Fix a, Fix b) => new(a.Value + b.Value);
        public static Fix operator -(Fix a, Fix b) => new(a.Value - b.Value);
        public static Fix operator *(Fix a, Fix b) => new((int)((long)a.Value * b.Value >> 16));
        public static bool operator <(Fix a, Fix b) => a.Value < b.Value;
        public static bool operator >(Fix a, Fix b) => a.Value > b.Value;
        public static bool operator <=(Fix a, Fix b) => a.Value <= b.Value;
        public static bool operator >=(Fix a, Fix b) => a.Value >= b.Value;
    }

    public readonly record struct FixVector(Fix X, Fix Y, Fix Z)
    {
        public static FixVector operator -(FixVector a, FixVector b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public double Mag()
        {
            double x = X.ToDouble(), y = Y.ToDouble(), z = Z.ToDouble();
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// The mean of the points, summed on the raw values so that the same points always give the
        /// same result.
        /// </summary>
        internal static FixVector Mean(IEnumerable<FixVector> points)
        {
            long x = 0, y = 0, z = 0;
            int count = 0;
            foreach (var point in points)
            {
                x += point.X.Value;
                y += point.Y.Value;
                z += point.Z.Value;
                count++;
            }
            return new(new Fix((int)(x / count)), new Fix((int)(y / count)), new Fix((int)(z / count)));
        }

        internal static FixVector Read(BinaryReader reader) => new(new Fix(reader.ReadInt32()), new Fix(reader.ReadInt32()), new Fix(reader.ReadInt32()));

        internal void Write(BinaryWriter writer)
        {
            writer.Write(X.Value);
            writer.Write(Y.Value);
            writer.Write(Z.Value);
        }
    }

    /// <summary>
    /// An orientation, as its right, up and forward rows.
    /// </summary>
    public readonly record struct FixMatrix(FixVector Right, FixVector Up, FixVector Forward)
    {
        internal static readonly FixMatrix Identity = new(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));
    }

    public readonly record struct LevelVertex(Fix X, Fix Y, Fix Z)
    {
        internal FixVector Position => new(X, Y, Z);
    }
}
