/*
 * A style attribute's CSS declaration text, such as a padding or alignment rule.
 */
namespace Diagnostics.Attributes
{
	public interface IStyle
	{
		string CSS { get; }
	}
}
