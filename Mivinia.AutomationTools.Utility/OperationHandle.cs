using System;
using System.Threading;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// Runs its action once, on the first Dispose; later calls do nothing.
	/// </summary>
	public class OperationHandle : IDisposable
	{
		private Action action;

		public OperationHandle(Action action)
		{
			this.action = action;
		}

		public void Dispose()
		{
			Interlocked.Exchange(ref action, null)?.Invoke();
		}
	}
}
