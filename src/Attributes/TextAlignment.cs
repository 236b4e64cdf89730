/*
 * Alignment choices that TextAlignAttribute turns into CSS text-align rules.
 */
namespace Diagnostics.Attributes
{
	public enum TextAlignment
	{
		Left,
		Right,
		Center
	}
}
