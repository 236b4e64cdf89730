/*
 * Property attribute whose CSS is a left padding in em units: PaddingLeft(2) yields "Padding-Left:
 * 2em;".
 */
using System;

namespace Diagnostics.Attributes
{
	[AttributeUsage(AttributeTargets.Property)]
	public class PaddingLeftAttribute : Attribute, IStyle
	{
		public string CSS { get; }
		public PaddingLeftAttribute(int value)
		{
			CSS = string.Format("Padding-Left: {0}em;", value);
		}
	}
}
