namespace Dralelor.RevitPlugin.LocalPipe;

/// <summary>
/// 2D vector in plan coordinates (XY) — feet. The model z is ignored for
/// every overlap question made here:
/// two elements adjacent only in plan are a problem at EVERY z, so a 3D
/// comparison would both miss real problems and invent vertical ones.
/// </summary>
internal readonly struct V2
{
    public readonly double X;
    public readonly double Y;

    public V2(double x, double y)
    {
        X = x;
        Y = y;
    }

    public static V2 operator +(V2 a, V2 b) => new(a.X + b.X, a.Y + b.Y);

    public static V2 operator -(V2 a, V2 b) => new(a.X - b.X, a.Y - b.Y);

    public static V2 operator *(V2 a, double s) => new(a.X * s, a.Y * s);

    public double Dot(V2 o) => (X * o.X) + (Y * o.Y);

    /// <summary>90° counter-clockwise: +X -> +Y.</summary>
    public V2 Perp() => new(-Y, X);

    public double LenSq => (X * X) + (Y * Y);

    public double Len => Math.Sqrt(LenSq);

    public V2 Norm()
    {
        var l = Len;
        // Below 1e-12 the direction is treated as undefined and +X is returned, so a zero
        // direction yields an X-aligned box instead of NaNs.
        return l < 1e-12 ? new V2(1, 0) : new V2(X / l, Y / l);
    }
}

/// <summary>Axis-aligned plan-space bounding box.</summary>
internal readonly struct Aabb
{
    public readonly double MinX;
    public readonly double MinY;
    public readonly double MaxX;
    public readonly double MaxY;

    public Aabb(double minX, double minY, double maxX, double maxY)
    {
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
    }

    /// <summary>
    /// Inclusive, so boxes that only touch at an edge or corner count as overlapping.
    /// </summary>
    public bool Overlaps(in Aabb o) => MinX <= o.MaxX && MaxX >= o.MinX && MinY <= o.MaxY && MaxY >= o.MinY;

    /// <summary>
    /// Grows by m on each side, so width and height each grow by 2m.
    /// </summary>
    public Aabb Expand(double m) => new(MinX - m, MinY - m, MaxX + m, MaxY + m);
}

/// <summary>
/// A plan-projected solid: oriented rectangle (wall / beam)
/// or circle (column / bar).
/// </summary>
internal readonly struct Shape
{
    public readonly ShapeKind Kind;
    public readonly V2 C;          // center (plan)
    public readonly V2 U;          // unit axis (OBB only)
    public readonly double Hu;     // half extent along U (OBB)
    public readonly double Hv;     // half extent along U.Perp() (OBB)
    public readonly double R;      // radius (circle)

    private Shape(ShapeKind kind, V2 c, V2 u, double hu, double hv, double r)
    {
        Kind = kind;
        C = c;
        U = u;
        Hu = hu;
        Hv = hv;
        R = r;
    }

    /// <summary>
    /// Only the axis of dir matters, since it is normalised; the signs of the half extents are
    /// dropped.
    /// </summary>
    public static Shape Obb(V2 center, V2 dir, double halfU, double halfV) =>
        new(ShapeKind.Obb, center, dir.Norm(), Math.Abs(halfU), Math.Abs(halfV), 0);

    /// <summary>
    /// U is set to +X so that V and Inflate still see a unit axis for a circle.
    /// </summary>
    public static Shape Circle(V2 center, double radius) =>
        new(ShapeKind.Circle, center, new V2(1, 0), 0, 0, Math.Abs(radius));

    public V2 V => U.Perp();

    /// <summary>
    /// Grow the shape by <paramref name="m"/> feet on every side. A circle
    /// inflates to a concentric circle of radius R + m; a rectangle grows
    /// both half extents by m.
    /// </summary>
    public Shape Inflate(double m) => Kind == ShapeKind.Obb
        ? new Shape(ShapeKind.Obb, C, U, Hu + m, Hv + m, 0)
        : new Shape(ShapeKind.Circle, C, U, 0, 0, R + m);

    /// <summary>Tight plan bounding box.</summary>
    public Aabb Bounds()
    {
        if (Kind == ShapeKind.Circle)
        {
            return new Aabb(C.X - R, C.Y - R, C.X + R, C.Y + R);
        }

        // Projects both half extents onto X. Example: Hu=5, Hv=0.5, U=(0.707, 0.707) gives hx =
        // 5·0.707 + 0.5·0.707 ≈ 3.89 feet, and hy is the same.
        var hx = (Hu * Math.Abs(U.X)) + (Hv * Math.Abs(V.X));
        var hy = (Hu * Math.Abs(U.Y)) + (Hv * Math.Abs(V.Y));
        return new Aabb(C.X - hx, C.Y - hy, C.X + hx, C.Y + hy);
    }
}
