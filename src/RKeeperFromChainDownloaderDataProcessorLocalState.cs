using System;
namespace Brarovo.Integration.Publisher
{
	/// <summary>
	/// Holds nothing yet, but gives the RKeeper menu processor its own state type, which is used to
	/// locate the local state file.
	/// </summary>
	[Serializable]
	public sealed class RKeeperFromChainDownloaderDataProcessorLocalState
	{
	}
}
