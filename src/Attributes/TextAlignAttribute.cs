/*
 * Property attribute that maps a TextAlignment value to a CSS text-align declaration, held in CSS
 * and exposed through IStyle.
 */
using System;

namespace Diagnostics.Attributes
{
	[AttributeUsage(AttributeTargets.Property)]
	internal class TextAlignAttribute : Attribute, IStyle
	{
		private readonly string _alignLeft = "text-align: left;";
		private readonly string _alignCenter = "text-align: center;";
		private readonly string _alignRight = "text-align: right;";

		public string CSS { get; }

		public TextAlignAttribute(TextAlignment textAlignment)
		{
			switch (textAlignment)
			{
				case TextAlignment.Left:
					CSS = _alignLeft;
					break;
				case TextAlignment.Right:
					CSS = _alignRight;
					break;
				case TextAlignment.Center:
					CSS = _alignCenter;
					break;
				// Any value outside the three named members, e.g. (TextAlignment)7, falls back to
				// left alignment.
				default:
					CSS = _alignLeft;
					break;
			}
		}
	}
}
