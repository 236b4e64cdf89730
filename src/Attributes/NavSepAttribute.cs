/*
 * Class-only attribute that carries no data and no CSS.
 */
using System;

namespace Diagnostics.Attributes
{
	[AttributeUsage(AttributeTargets.Class)]
	internal class NavSepAttribute : Attribute
	{

		public NavSepAttribute()
		{ }

	}
}
