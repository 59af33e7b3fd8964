// Stand-in for the Godot engine: the node tree and the scene tree, only the members that src/ calls.
namespace Godot;

public class Node : GodotObject
{
	public const long NotificationWMCloseRequest = 1006;

	/// <summary>
	/// With no scene files, a lookup without a type argument creates what the scene would have
	/// given these nodes; any other name gives a plain Node.
	/// </summary>
	private static readonly Dictionary<string, Type> sceneTypes = new()
	{
		["ContentContainer"] = typeof(VBoxContainer),
		["NotificationBar"] = typeof(Control),
		["FeedControl"] = typeof(TabContainer),
	};

	private readonly List<Node> children = new();
	private readonly Dictionary<string, Node> uniqueNodes = new();
	private Node parent;
	private bool ready;
	internal bool insideTree;

	public string Name { get; set; } = "";

	public virtual void _Ready()
	{
	}

	public virtual void _ExitTree()
	{
	}

	public virtual void _Notification(long what)
	{
	}

	public Node GetParent() => parent;

	public List<Node> GetChildren()
	{
		lock (children) return new List<Node>(children);
	}

	public int GetChildCount()
	{
		lock (children) return children.Count;
	}

	public void AddChild(Node node)
	{
		lock (children)
		{
			if (node.parent != null)
			{
				Console.Error.WriteLine($"ERROR: Can't add child '{node.Name}' to '{Name}', already has a parent '{node.parent.Name}'.");
				return;
			}
			node.parent = this;
			children.Add(node);
		}
		ChildrenChanged();
		if (insideTree) node.EnterTree();
	}

	public void RemoveChild(Node node)
	{
		lock (children)
		{
			if (!children.Remove(node)) return;
			node.parent = null;
		}
		ChildrenChanged();
		if (insideTree) node.ExitTree();
	}

	/// <summary>
	/// The node leaves the tree and is freed at the end of the frame.
	/// </summary>
	public void QueueFree() => SceneTree.QueueFree(this);

	internal void Free()
	{
		parent?.RemoveChild(this);
		MarkFreed();
	}

	private void MarkFreed()
	{
		freed = true;
		foreach (var child in GetChildren()) child.MarkFreed();
	}

	private protected virtual void ChildrenChanged()
	{
	}

	internal void EnterTree()
	{
		insideTree = true;
		foreach (var child in GetChildren()) child.EnterTree();
		if (ready) return;
		ready = true;
		_Ready();
	}

	private void ExitTree()
	{
		foreach (var child in GetChildren()) child.ExitTree();
		insideTree = false;
		_ExitTree();
	}

	public Node GetNode(string path) => GetNode(path, null);

	public T GetNode<T>(string path) where T : class => (T)(object)GetNode(path, typeof(T));

	/// <summary>
	/// A lookup that finds nothing creates the node: %Name among the nodes that this node's own
	/// lookups created, A/B/C by walking the path.
	/// </summary>
	private Node GetNode(string path, Type type)
	{
		if (path.StartsWith('%'))
		{
			var name = path[1..];
			Node unique;
			lock (uniqueNodes)
			{
				if (uniqueNodes.TryGetValue(name, out unique)) return unique;
				uniqueNodes[name] = unique = Create(name, type);
			}
			AddChild(unique);
			return unique;
		}

		var node = this;
		var parts = path.Split('/');
		for (var i = 0; i < parts.Length; i++)
		{
			var next = node.GetChildren().FirstOrDefault(c => c.Name == parts[i]);
			if (next == null)
			{
				next = Create(parts[i], i == parts.Length - 1 ? type : typeof(Control));
				node.AddChild(next);
			}
			node = next;
		}
		return node;
	}

	private static Node Create(string name, Type type)
	{
		var node = (Node)Activator.CreateInstance(type ?? sceneTypes.GetValueOrDefault(name, typeof(Node)));
		node.Name = name;
		return node;
	}
}

public class SceneTree : GodotObject
{
	internal static SceneTree Current;
	private static readonly List<Node> freeQueue = new();

	public Node Root { get; } = new() { Name = "root" };

	public SceneTree()
	{
		Current = this;
		Root.EnterTree();
	}

	/// <summary>
	/// One frame: what was posted to the main thread runs, process_frame is emitted, then what was
	/// queued is freed.
	/// </summary>
	public void Process()
	{
		Dispatcher.SynchronizationContext.ExecutePendingContinuations();
		EmitSignal("process_frame");
		Node[] queued;
		lock (freeQueue)
		{
			queued = freeQueue.ToArray();
			freeQueue.Clear();
		}
		foreach (var node in queued) node.Free();
	}

	internal static void QueueFree(Node node)
	{
		lock (freeQueue) freeQueue.Add(node);
	}
}

public static class Engine
{
	public static SceneTree GetMainLoop() => SceneTree.Current;
}

public static class Dispatcher
{
	public static GodotSynchronizationContext SynchronizationContext { get; } = new();
}

/// <summary>
/// The main thread's context: what is posted runs in the next frame, on the thread that runs the
/// frames; an exception is printed, as the engine prints it.
/// </summary>
public sealed class GodotSynchronizationContext : SynchronizationContext
{
	private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Callback, object State)> queue = new();

	public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

	internal void ExecutePendingContinuations()
	{
		while (queue.TryDequeue(out var work))
		{
			try
			{
				work.Callback(work.State);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("ERROR: " + e);
			}
		}
	}
}
