using System.Collections.Generic;

using Brarovo.Framework.Common.Crypto;

namespace Brarovo.Integration.Publisher
{
	/// <summary>
	/// What a RKeeperFromChainDataProcessingQueue works with: where it keeps and where it puts the
	/// files, how it encrypts the kept ones, and whom it tells.
	/// </summary>
	public class RKeeperFromChainDataProcessingContext
	{
		/// <summary>Workstations named in the log when a file cannot be processed.</summary>
		public List<string> AlarmRecipients { get; set; }

		public CrypterBase Crypter { get; set; }

		public string OwnerTypeName { get; set; }

		public Downloader ParentDownloader { get; set; }

		/// <summary>Where the waiting files are kept, encrypted.</summary>
		public string TempFolder { get; set; }

		/// <summary>The folder RKeeper takes its menus from.</summary>
		public string RKeeperDir { get; set; }

		public ItemProcessedDelegate OnItemProcessed { get; set; }
	}
}
