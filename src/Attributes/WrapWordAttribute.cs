/*
 * Property attribute with a fixed CSS rule that lets long cell text wrap, even in the middle of a
 * word.
 */
using System;

namespace Diagnostics.Attributes
{
	[AttributeUsage(AttributeTargets.Property)]
	public class WrapWordAttribute : Attribute, IStyle
	{
		public string CSS { get; } = "white-space: normal; word-wrap: break-word;";
	}
}
