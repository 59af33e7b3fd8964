// Stand-in for the Godot engine: its value types, only the members that src/ calls.
namespace Godot
{
	/// <summary>
	/// Web purple here is 0.5 per colour channel; Godot's WebPurple is #800080, so 128/255 per
	/// channel.
	/// </summary>
	public struct Color
	{
		public float r;
		public float g;
		public float b;
		public float a;

		public Color(float r, float g, float b, float a = 1)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}
	}

	public static class Colors
	{
		public static Color Blue => new(0, 0, 1);
		public static Color Green => new(0, 1, 0);
		public static Color WebPurple => new(0.5f, 0, 0.5f);
	}

	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public struct Vector2i
	{
		public int x;
		public int y;

		public Vector2i(int x, int y)
		{
			this.x = x;
			this.y = y;
		}

		public static implicit operator Vector2(Vector2i v) => new(v.x, v.y);
	}

	public struct Rect2
	{
		public Vector2 Position;
		public Vector2 Size;

		public Rect2(float x, float y, float width, float height)
		{
			Position = new Vector2(x, y);
			Size = new Vector2(width, height);
		}
	}

	public readonly struct Variant
	{
		public enum Type
		{
			Nil,
			String,
			Object,
		}

		private readonly object value;

		private Variant(object value)
		{
			this.value = value;
		}

		public Type VariantType => value switch
		{
			null => Type.Nil,
			string => Type.String,
			_ => Type.Object,
		};

		public string AsString() => value?.ToString() ?? "";

		public static implicit operator Variant(string value) => new(value);
	}
}

namespace Godot.Collections
{
	public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
	{
	}
}
