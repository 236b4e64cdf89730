/*
 * Three table kinds; the first, EntityProperties, is the default value 0.
 */
namespace Diagnostics
{
	public enum TableType
	{
		EntityProperties,
		EntityList,
		List
	}
}
