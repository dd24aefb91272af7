using System;
using System.IO;

namespace SyteRel.Core.Data
{
	/// <summary>
	/// Holds an order mail while it is written and read back before it is sent.
	/// </summary>
	internal class OrderMailStream : MemoryStream
	{
	}
}
