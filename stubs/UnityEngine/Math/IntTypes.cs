// Stand-in for UnityEngine.Vector2Int, Vector3Int, RangeInt, RectInt and BoundsInt (Unity core): integer value types with equality.
namespace UnityEngine
{
    public record struct Vector2Int(int x, int y);
    public record struct Vector3Int(int x, int y, int z);
    public record struct RangeInt(int start, int length);
    public record struct RectInt(int x, int y, int width, int height);
    public record struct BoundsInt(Vector3Int position, Vector3Int size);
}
