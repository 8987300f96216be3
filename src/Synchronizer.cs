/*
 * Runs the handler at once on the calling thread through DynamicInvoke and returns a completion
 * handle whose wait does nothing, yet reports InvokeRequired as true.
 */
using System;

using Brarovo.Common;

namespace Brarovo.Integration.Publisher
{
	public class Synchronizer : ISynchronizer
	{
		#region ISynchronizer Members
		public IEndSynchronizer BeginInvoke(Delegate handler, object arg)
		{
			handler.DynamicInvoke(arg);

			return new EndSyncronizer();
		}

		public IEndSynchronizer BeginInvoke(Delegate handler, object arg, params object[] outArgs)
		{
			// outArgs goes in as a single second argument, so the handler must take two
			// parameters.
			handler.DynamicInvoke(arg, outArgs);

			return new EndSyncronizer();
		}

		public bool InvokeRequired
		{
			get { return true; }
		}

		#endregion
	}
}
