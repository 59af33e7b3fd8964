using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Godot;
using Porifera;
using Porifera.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FeedReader.Tests;

[CollectionDefinition("App")]
public class AppCollection : ICollectionFixture<App>
{
}

/// <summary>
/// Does the engine's part as example/ does: Main in the stand-in's scene tree, with user:// in a
/// fresh folder holding one saved subscription, stubs/FeedsServer started on 127.0.0.1 and
/// stubs/browser first on PATH. ServiceManager is a singleton, so the run has one Main.
/// </summary>
public sealed class App : IDisposable
{
	public static readonly string Repo = FindRepo();
	public static readonly FeedHost Feeds = new();
	public readonly string Server;
	public readonly string StartFeed;
	public readonly SceneTree Tree;
	public readonly Main Main;
	private readonly Process server;

	public App()
	{
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
		// Prepends stubs/browser with a ':' separator, the Unix form of the list; processes
		// started later inherit it.
		Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "browser") + ":" + Environment.GetEnvironmentVariable("PATH"));
		Server = $"http://127.0.0.1:{FreePort()}/";
		// Runs the built FeedsServer dll with dotnet on the address chosen above, with its default
		// log level raised to Warning through the environment.
		server = Process.Start(new ProcessStartInfo("dotnet", $"{Built("stubs/FeedsServer", "FeedsServer")} --urls {Server}") { Environment = { ["Logging__LogLevel__Default"] = "Warning" } });
		using var http = new System.Net.Http.HttpClient();
		// Polls until the server returns its OpenID discovery document with a success status;
		// connection errors while it starts count as not ready, and Until gives up after 30
		// seconds.
		Until(() => { try { return http.GetAsync(Server + ".well-known/openid-configuration").Result.IsSuccessStatusCode; } catch { return false; } });
		// Set only once the server answers, so anything in this process or its children that reads
		// FEEDS_SERVER gets a live address.
		Environment.SetEnvironmentVariable("FEEDS_SERVER", Server);

		StartFeed = Feeds.Serve("/start.xml", Rss("Start feed", "Start item"));
		// The root path serves a saved HTML page from tests/data, while the two feed paths serve
		// RSS built by Rss.
		Feeds.Serve("/", File.ReadAllText(Path.Combine(Repo, "tests", "data", "page.html")));
		Feeds.Serve("/alt.xml", Rss("Alternate feed", "Alternate item"));
		// Seeds the saved data with a JSON object holding a single incoming feed URL, written
		// before Main is made so its first load finds it.
		File.WriteAllText(ProjectSettings.GlobalizePath("user://PersistentData"), $"{{\"incomingFeedUrls\":[\"{StartFeed}\"]}}");
		Tree = new SceneTree();
		Main = GD.Load<PackedScene>("res://Main.tscn").Instantiate<Main>();
		Tree.Root.AddChild(Main);
		// The engine runs frames from the start: the first notice comes two frames after the views.
		Until(() => Main.NotificationContainer.GetNode("%LastNotification").GetChildCount() > 0, Tree.Process);
	}

	public void Dispose()
	{
		// Only the server process is stopped; the FeedHost listener is static and keeps answering
		// until the test process ends.
		server.Kill();
	}

	public static string Rss(string title, params string[] items) =>
		$"<rss version=\"2.0\"><channel><title>{title}</title>" + string.Concat(items.Select((item, i) =>
			$"<item><title>{item}</title><link>http://feeds.test/{Uri.EscapeDataString(item)}</link><description>&lt;p&gt;About &lt;strong&gt;{item}&lt;/strong&gt; &lt;a href=\"http://feeds.test/more\"&gt;more&lt;/a&gt;&lt;/p&gt;</description><pubDate>Mon, 0{i + 1} Jan 2024 10:00:00 +0000</pubDate></item>")) + "</channel></rss>";

	/// <summary>
	/// The built output of a project beside the tests, in the tests' own configuration.
	/// </summary>
	public static string Built(string project, string name) =>
		Path.Combine(Repo, project, "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", name + ".dll");

	/// <summary>
	/// Checks before each step, so a condition already true returns at once with no step run.
	/// Otherwise each round runs the step (a frame, for most callers) and sleeps 20 ms, and after
	/// 30 seconds it throws TimeoutException.
	/// </summary>
	public static void Until(Func<bool> condition, Action step = null)
	{
		var watch = Stopwatch.StartNew();
		while (!condition())
		{
			if (watch.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("condition not met");
			step?.Invoke();
			Thread.Sleep(20);
		}
	}

	/// <summary>
	/// Looks up an instance method by name only, public or not. An overloaded name throws
	/// AmbiguousMatchException, a missing one ends in a NullReferenceException, and exceptions from
	/// the method come wrapped in TargetInvocationException.
	/// </summary>
	public static object Call(object target, string method, params object[] args) =>
		target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(target, args);

	/// <summary>
	/// Reads an instance field, public or not, from the object's runtime type; private fields
	/// declared on a base class are not found by this lookup.
	/// </summary>
	public static T Get<T>(object target, string field) =>
		(T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.GetValue(target);

	/// <summary>
	/// Binding port 0 lets the system pick an unused loopback port, which is read back and
	/// released; it is only claimed again when the caller starts listening on it.
	/// </summary>
	public static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>
	/// Walks up from the test output folder to the first ancestor that has a stubs folder; with
	/// none, Parent becomes null and the loop throws.
	/// </summary>
	private static string FindRepo()
	{
		var dir = new DirectoryInfo(AppContext.BaseDirectory);
		while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
		return dir.FullName;
	}
}

/// <summary>
/// Serves the test's feeds and pages on 127.0.0.1; a path not served answers 404.
/// </summary>
public sealed class FeedHost
{
	/// <summary>
	/// Fixed once, when the static App.Feeds is built; every served path is relative to this base.
	/// </summary>
	public readonly string Url = $"http://127.0.0.1:{App.FreePort()}/";
	/// <summary>
	/// Maps absolute request paths to bodies; it is concurrent because Serve writes from the test
	/// thread while the listener task reads.
	/// </summary>
	private readonly ConcurrentDictionary<string, string> pages = new();

	public FeedHost()
	{
		var listener = new HttpListener();
		listener.Prefixes.Add(Url);
		listener.Start();
		// The accept loop runs on the thread pool for the life of the process and answers one
		// request at a time.
		Task.Run(async () =>
		{
			while (true)
			{
				var context = await listener.GetContextAsync();
				// Only the path is matched, with the query ignored and case counted, so "/Alt.xml"
				// would not find "/alt.xml".
				var found = pages.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
				context.Response.StatusCode = found ? 200 : 404;
				context.Response.KeepAlive = false;
				// Writes the body (empty for a 404) and ends the response without blocking until
				// the bytes are sent.
				context.Response.Close(Encoding.UTF8.GetBytes(body ?? ""), false);
			}
		});
	}

	/// <summary>
	/// Adds or replaces the body for a path, so serving a path again changes what later requests
	/// get. For example, "/alt.xml" returns the base URL followed by "alt.xml".
	/// </summary>
	public string Serve(string path, string body)
	{
		pages[path] = body;
		return Url + path.TrimStart('/');
	}
}
