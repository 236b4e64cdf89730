/*
 * A name and value pair for property-style output.
 */
namespace Diagnostics.Models
{
	public interface IPropertyModel
	{
		string Name { get; }
		string Value { get; }
	}
}
