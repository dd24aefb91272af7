/*
 * Attribute with no members or data, so it can only mark what it decorates.
 */
using System;

namespace SyteRel.Core.Web
{
		public class HtmlMailSourceAttribute : System.Attribute
	{
		public HtmlMailSourceAttribute()
		{
		}
	}

}
