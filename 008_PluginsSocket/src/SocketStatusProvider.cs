using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
	[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Site)]
	public class SocketStatusProvider : IApplicationStatusProvider
	{
		public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
		{
			bool? isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
			if (isPrivate == null)
				return null;
			if (isPrivate == false)
				return ApplicationStatus.Recordable;
			return ApplicationStatus.Obscured;
		}
	}
}
