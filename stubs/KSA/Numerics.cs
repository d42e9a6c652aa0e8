// Stand-in for the game's numeric types (Brutal.Numerics): only what DebrisSweep and the StarMap stand-in use.
namespace Brutal.Numerics;

public readonly record struct double3(double X, double Y, double Z)
{
    public static readonly double3 Zero = default;
    public static double3 operator +(double3 a, double3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static double3 operator -(double3 a, double3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public double Length() => System.Math.Sqrt(X * X + Y * Y + Z * Z);
}

public readonly record struct byte4(byte R, byte G, byte B, byte A);

public readonly record struct doubleQuat(double X, double Y, double Z, double W)
{
    public static readonly doubleQuat Identity = new(0, 0, 0, 1);
}
