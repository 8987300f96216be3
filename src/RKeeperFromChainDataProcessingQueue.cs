using System;
using System.Collections.Generic;
using System.IO;

using log4net;

using braratroWelveDexInterface;

namespace Brarovo.Integration.Publisher
{
	/// <summary>
	/// Puts the menu files from the Chain side into the RKeeper folder. Each file waits, encrypted in
	/// the temp folder, until it has been put there; one that fails is tried again on the next call.
	/// </summary>
	public class RKeeperFromChainDataProcessingQueue
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(RKeeperFromChainDataProcessingQueue));

		private readonly RKeeperFromChainDataProcessingContext context;
		private readonly List<RKeeperFromChainDataProcessingItem> items = new List<RKeeperFromChainDataProcessingItem>();

		public RKeeperFromChainDataProcessingQueue(RKeeperFromChainDataProcessingContext context)
		{
			this.context = context;
		}

		/// <summary>
		/// A newer file of the same point of sale and kind replaces a waiting one.
		/// </summary>
		public bool OverwriteExistingItems { get; set; }

		/// <summary>
		/// Keeps the files, which the caller deletes afterwards, and processes everything waiting.
		/// </summary>
		public void AddForProcessing(List<FileItem> files)
		{
			Directory.CreateDirectory(context.TempFolder);
			foreach (var file in files)
			{
				if (OverwriteExistingItems)
				{
					foreach (var waiting in items.FindAll(i => i.FileItem.PointOfSaleId == file.PointOfSaleId && i.FileItem.FileType.Name == file.FileType.Name))
						Remove(waiting);
				}

				var item = new RKeeperFromChainDataProcessingItem
				{
					FileItem = file,
					StoredFilePath = Path.Combine(context.TempFolder, Path.GetRandomFileName())
				};
				File.WriteAllBytes(item.StoredFilePath, context.Crypter.EncryptData(File.ReadAllBytes(file.FullPath)));
				items.Add(item);
			}

			foreach (var item in items.ToArray())
			{
				item.LastTryingDate = DateTime.Now;
				try
				{
					Directory.CreateDirectory(context.RKeeperDir);
					File.WriteAllBytes(Path.Combine(context.RKeeperDir, item.FileItem.FileName), context.Crypter.DecryptData(File.ReadAllBytes(item.StoredFilePath)));
				}
				catch (Exception ex)
				{
					LOG.ErrorFormat("{0}: cannot put '{1}' into '{2}', alarm to {3}: {4}", context.OwnerTypeName, item.FileItem.FileName,
						context.RKeeperDir, string.Join(", ", context.AlarmRecipients), ex.Message);
					continue;
				}
				Remove(item);
				context.OnItemProcessed(this, item);
			}
		}

		/// <summary>
		/// Drops what waits.
		/// </summary>
		public void CleanUp()
		{
			foreach (var item in items.ToArray())
				Remove(item);
		}

		private void Remove(RKeeperFromChainDataProcessingItem item)
		{
			items.Remove(item);
			File.Delete(item.StoredFilePath);
		}
	}
}
