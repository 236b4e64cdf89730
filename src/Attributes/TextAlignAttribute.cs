using System;

namespace Diagnostics.Attributes
{
	[AttributeUsage(AttributeTargets.Property)]
	internal class TextAlignAttribute : Attribute, IStyle
	{
		private readonly string _aligntLeft = "text-align: left;";
		private readonly string _aligntCenter = "text-align: center;";
		private readonly string _aligntRight = "text-align: right;";

		public string CSS { get; }

		public TextAlignAttribute(TextAlignment textAlignment)
		{
			// Values outside the enum, such as cast integers, fall back to left.
			switch (textAlignment)
			{
				case TextAlignment.Left:
					CSS = _aligntLeft;
					break;
				case TextAlignment.Right:
					CSS = _aligntRight;
					break;
				case TextAlignment.Center:
					CSS = _aligntCenter;
					break;
				default:
					CSS = _aligntLeft;
					break;
			}
		}
	}
}
