// Stand-in for the game's Vector2i and Vector2s: integer grid coordinates (inventory slots,
// zones) compared by value.
using System;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;
    public static readonly Vector2i zero = new Vector2i(0, 0);

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2i other && Equals(other); }
    public override int GetHashCode() { return x * 397 ^ y; }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.Equals(b); }
    public static bool operator !=(Vector2i a, Vector2i b) { return !a.Equals(b); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public struct Vector2s : IEquatable<Vector2s>
{
    /// <summary>
    /// The game's Vector2s holds short coordinates; this stub keeps both as int, so values outside
    /// the short range stay as they are here.
    /// </summary>
    public int x;
    public int y;
    public static readonly Vector2s zero = new Vector2s(0, 0);

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2s other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2s other && Equals(other); }
    public override int GetHashCode() { return x * 397 ^ y; }
    public static bool operator ==(Vector2s a, Vector2s b) { return a.Equals(b); }
    public static bool operator !=(Vector2s a, Vector2s b) { return !a.Equals(b); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}
