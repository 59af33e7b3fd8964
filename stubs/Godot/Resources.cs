// Stand-in for the Godot engine: resources, scenes, the console and the host system, only the
// members that src/ calls. user:// is kept in godot/app_userdata/FeedReader under $XDG_DATA_HOME
// (default ~/.local/share), as the engine keeps it.
namespace Godot;

public class Resource : GodotObject
{
}

public class Texture2D : Resource
{
}

public class Font : Resource
{
	public Vector2 GetStringSize(string text) => new(text.Length * 8, 16);
}

/// <summary>
/// A scene whose root is the script class named after its file.
/// </summary>
public class PackedScene : Resource
{
	private readonly Type root;

	internal PackedScene(Type root)
	{
		this.root = root;
	}

	public Node Instantiate() => (Node)Activator.CreateInstance(root);

	public T Instantiate<T>() where T : class => (T)(object)Instantiate();
}

public static class GD
{
	public static T Load<T>(string path) where T : class
	{
		if (typeof(T) == typeof(PackedScene))
		{
			var name = Path.GetFileNameWithoutExtension(path);
			var root = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
				.SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } })
				.FirstOrDefault(t => t.Name == name && t.IsSubclassOf(typeof(Node)));
			if (root != null) return new PackedScene(root) as T;
		}
		else if (File.Exists(ProjectSettings.GlobalizePath(path)))
		{
			return (T)Activator.CreateInstance(typeof(T));
		}
		Console.Error.WriteLine($"ERROR: Cannot open file '{path}'.");
		return null;
	}

	public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
}

public static class ProjectSettings
{
	public static string GlobalizePath(string path)
	{
		if (path.StartsWith("res://")) return Path.Combine(AppContext.BaseDirectory, path[6..]);
		if (!path.StartsWith("user://")) return path;
		var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		if (string.IsNullOrEmpty(data)) data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
		var userDir = Path.Combine(data, "godot", "app_userdata", "FeedReader");
		Directory.CreateDirectory(userDir);
		return Path.Combine(userDir, path[7..]);
	}
}

/// <summary>
/// Reads the whole file at each call, so no handle is held open and Dispose has nothing to close.
/// </summary>
public class FileAccess : IDisposable
{
	public enum ModeFlags
	{
		Read = 1,
		Write = 2,
	}

	private readonly string path;

	private FileAccess(string path)
	{
		this.path = path;
	}

	public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

	public static FileAccess Open(string path, ModeFlags flags) => new(ProjectSettings.GlobalizePath(path));

	public string GetAsText() => File.ReadAllText(path);

	public void Dispose()
	{
	}
}

public static class OS
{
	public static string[] GetCmdlineArgs() => Environment.GetCommandLineArgs().Skip(1).ToArray();

	/// <summary>
	/// Prints the address that the engine would hand to the desktop.
	/// </summary>
	public static void ShellOpen(string uri) => Console.WriteLine("OS.ShellOpen: " + uri);
}

public static class DisplayServer
{
	private static string clipboard = "";

	public static void ClipboardSet(string text) => clipboard = text;

	public static string ClipboardGet() => clipboard;

	public static void WindowMoveToForeground()
	{
	}
}
