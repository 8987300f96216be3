/*
 * Completion handle whose WaitForEnd returns at once, as there is nothing to wait for.
 */
using Brarovo.Common;

namespace Brarovo.Integration.Publisher
{
	public class EndSyncronizer: IEndSynchronizer
	{
		#region IEndSynchronizer Members
		public void WaitForEnd()
		{
		}
		#endregion
	}
}
