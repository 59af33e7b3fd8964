// Stand-in for the Godot engine's build-time generator: each [Signal] delegate XEventHandler of a
// partial class gives that class an event X and SignalName.X.
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Godot.SourceGenerators
{
	[Generator]
	public class SignalGenerator : IIncrementalGenerator
	{
		private const string Suffix = "EventHandler";

		public void Initialize(IncrementalGeneratorInitializationContext context)
		{
			var signals = context.SyntaxProvider.ForAttributeWithMetadataName(
				"Godot.SignalAttribute",
				(node, _) => node is DelegateDeclarationSyntax,
				(syntax, _) => (Type: syntax.TargetSymbol.ContainingType.ToDisplayString(), Namespace: syntax.TargetSymbol.ContainingNamespace.ToDisplayString(), Class: syntax.TargetSymbol.ContainingType.Name, Delegate: syntax.TargetSymbol.Name));

			context.RegisterSourceOutput(signals.Collect(), (output, all) =>
			{
				foreach (var type in all.Where(s => s.Delegate.EndsWith(Suffix)).GroupBy(s => s.Type))
				{
					var first = type.First();
					var source = new StringBuilder($"namespace {first.Namespace}\n{{\n\tpartial class {first.Class}\n\t{{\n");
					foreach (var signal in type)
					{
						source.Append($"\t\tpublic event {signal.Delegate} {signal.Delegate.Substring(0, signal.Delegate.Length - Suffix.Length)};\n");
					}
					source.Append("\n\t\tpublic static class SignalName\n\t\t{\n");
					foreach (var signal in type)
					{
						var name = signal.Delegate.Substring(0, signal.Delegate.Length - Suffix.Length);
						source.Append($"\t\t\tpublic const string {name} = \"{name}\";\n");
					}
					source.Append("\t\t}\n\t}\n}\n");
					output.AddSource(type.Key + ".Signals.g.cs", source.ToString());
				}
			});
		}
	}
}
