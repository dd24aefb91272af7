// Stand-in of the StarSuite host's security contracts.
namespace StarSuite.Core.Modules.Security
{
	/// <summary>
	/// A user of the host.
	/// </summary>
	public interface IUser
	{
	}
}
