/*
 * Lists the recognised feed formats, with None for no format.
 */
namespace Porifera
{
	public enum FeedType
	{
		None,
		RSS,
		RDF,
		Atom,
	}
}
