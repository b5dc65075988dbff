using System.Threading;
using System.Threading.Tasks;

namespace xPushService.Interfaces
{
	/// <summary>
	/// Interface for the base hub.
	/// </summary>
	public interface IXBaseHub
	{
		/// <summary>
		/// Send a custom action to the clients.
		/// </summary>
		Task SendCustomAction(string actionName, string payLoad, CancellationToken cancellationToken = default);
	}
}
