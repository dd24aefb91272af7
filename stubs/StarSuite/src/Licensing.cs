// Stand-in of the StarSuite host's licence check. No licence can be had here, so it always
// refuses.
using System;

namespace StarSuite.Core.Licensing
{
	public class LicenseException : ApplicationException
	{
		public LicenseException(string message) : base(message)
		{
		}
	}

	public static class LicenseProvider
	{
		public static void Validate(Type type)
		{
			throw new LicenseException("No valid licence was found for " + type.FullName + ".");
		}
	}
}
