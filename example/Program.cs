// The start: does the engine's part and no more. It loads the project's assembly, makes the scene
// tree with the main scene Main in its root, runs frames until standard input ends (the window
// closing), then sends Main the close request.
using System.Reflection;
using Godot;

Assembly.Load("FeedReader");
var tree = new SceneTree();
var main = GD.Load<PackedScene>("res://Main.tscn").Instantiate();
tree.Root.AddChild(main);

var closed = Task.Run(() => Console.In.ReadToEnd());
while (!closed.IsCompleted)
{
    tree.Process();
    Thread.Sleep(16);
}
main._Notification(Node.NotificationWMCloseRequest);
