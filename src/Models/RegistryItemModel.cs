/*
 * A registry key node holding its name, its parent path, its name/value pairs and its child nodes;
 * both lists start empty rather than null.
 */
using System.Collections.Generic;

namespace Diagnostics.Models
{
	public class RegistryItemModel
	{
		public string Key { get; set; }
		public string Path { get; set; }
		public List<(string Name, string Value)> Properties { get; set; } = new List<(string Name, string Value)>();
		public List<RegistryItemModel> SubKeys { get; set; } = new List<RegistryItemModel>();

		public RegistryItemModel(string key, string path)
		{
			Key = key;
			Path = path;
		}
	}
}
