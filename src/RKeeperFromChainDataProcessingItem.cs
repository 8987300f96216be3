using System;

using braratroWelveDexInterface;

namespace Brarovo.Integration.Publisher
{
	/// <summary>
	/// One file in a RKeeperFromChainDataProcessingQueue; it is sent back to the Chain side as the
	/// response tag.
	/// </summary>
	[Serializable]
	public sealed class RKeeperFromChainDataProcessingItem
	{
		public FileItem FileItem { get; set; }

		/// <summary>The encrypted copy of the file that the queue keeps.</summary>
		public string StoredFilePath { get; set; }

		/// <summary>When the queue last tried to put the file into the RKeeper folder.</summary>
		public DateTime LastTryingDate { get; set; }
	}
}
