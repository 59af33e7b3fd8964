/*
 * Extension helpers for XML lookup, string shortening, stable hashing, enumerator and list
 * adaptation, and deferring work in Godot until later frames.
 */
using Godot;
using System;
using System.Linq;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Porifera
{
	public static class Utils
	{
		public static XElement LocalElement(this XElement e, string s)
		{
			// Matches on local name only, ignoring namespace and case, and returns null when no
			// child matches.
			return e.Elements().FirstOrDefault(x => String.Equals(x.Name.LocalName, s, StringComparison.CurrentCultureIgnoreCase));
		}

		public static string Truncate(this string s, int length)
		{
			if (s.Length <= length)
				return s;

			// The result keeps the requested length: for example, "abcdef".Truncate(4) gives
			// "abc…".
			return s.Substring(0, length - 1) + "…";
		}

		/// <summary>
		/// SHA-1 over the UTF-8 bytes, written as 40 uppercase hex characters, stays stable across
		/// runs.
		/// </summary>
		public static string GetDeterministicHash(this string s)
		{
			var data = Encoding.UTF8.GetBytes(s);
			byte[] result;
			using (var algorithm = SHA1.Create())
			{
				result = algorithm.ComputeHash(data);
			}

			var sb = new StringBuilder(data.Length * 2);

			foreach (byte b in result)
			{
				sb.Append(b.ToString("X2"));
			}

			return sb.ToString();
		}

		public static IEnumerable Iterate(this IEnumerator iterator)
		{
			while (iterator.MoveNext())
				yield return iterator.Current;
		}

		public static void AddRange<T>(this IList<T> list, IEnumerable<T> newItems)
		{
			foreach(var i in newItems)
			{
				list.Add(i);
			}
		}

		public static void AfterRender(this Control control, Action action)
		{
			// The action runs only after two process_frame signals have been awaited, one per
			// task.
			Task.Run(async () => 
			{
				return await control.ToSignal(Engine.GetMainLoop(), "process_frame");
			}).ContinueWith(async t => 
			{
				var result = await control.ToSignal(Engine.GetMainLoop(), "process_frame");

				action();
			});
		}

		public static string ToStringWithDeclaration(this XDocument doc)
		{
			// XDocument.ToString omits the declaration, so it is prepended here.
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + doc.ToString();
		}
	}
}
