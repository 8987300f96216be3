/*
 * Unpacks zipped data from a downloader and queues the files for the current organization that
 * match a subclass's masks. Initialize must run first: it parses the alert recipients and sets the
 * downloader's OverrideDefaultCallback flag. InitializeOrganization then builds the processing
 * context and the queue. ProcessData feeds that queue through a random temp folder, which is
 * deleted in a finally block, where any loaded local state is also saved. When the queue reports a
 * processed item, a download-data response tagged with that item is sent over the duplex channel,
 * if one is enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;

using braratroWelveDexIntegration;
using braratroWelveDexInterface;

using log4net;

using Brarovo.Framework.Common;
using Brarovo.Framework.Plugin.Common;
using Brarovo.Framework.Xml;
using Brarovo.Integration.Publisher.Responses;

namespace Brarovo.Integration.Publisher
{
	public abstract class RKeeperFromChainDownloaderDataProcessorBase : DownloaderDataProcessor
	{
		#region Fields

		/// <summary>
		/// Null until InitializeOrganization runs; each call replaces it, so CleanUp acts only on
		/// the latest queue.
		/// </summary>
		protected RKeeperFromChainDataProcessingQueue queue;

		#endregion

		/// <summary>
		/// Masks that pick the files of one data kind out of the unpacked archive.
		/// </summary>
		protected abstract string[] GetFilesMasks();

		#region Properties

		public List<string> AlertRecipients { get; private set; }

		public RKeeperFromChainDownloaderDataProcessorSettings Settings { get; private set; }

		#endregion

		#region ILoadableDataProcessor Members

		public override void CleanUp()
		{
			// Guards a CleanUp call made before any organization was initialized.
			if (queue != null)
			{
				queue.CleanUp();
			}
		}

		public override IXmlStored CreateSettings()
		{
			return new RKeeperFromChainDownloaderDataProcessorSettings();
		}

		public override void Initialize(IXmlStored settings)
		{
			Settings = settings as RKeeperFromChainDownloaderDataProcessorSettings;

			// Settings must be of this type, or the cast yields null and this line throws.
			// Example: "a; \\b ;;c" splits into "a", " \\b ", "c"; trimming and stripping leading
			// backslashes gives a, b, c.
			var recipients = Settings.AlertRecipients.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

			AlertRecipients = new List<string>(recipients.Length);

			foreach (string recipient in recipients)
			{
				AlertRecipients.Add(recipient.Trim().TrimStart(new char[] { '\\' }));
			}

			ParentDownloader.OverrideDefaultCallback = true;
		}

		#endregion

		public override void InitializeOrganization(string organizationID)
		{
			var dataProcessingContext = new RKeeperFromChainDataProcessingContext
			{
				AlarmRecipients = AlertRecipients,
				Crypter = ParentDownloader.ParentPublisher.Crypter,
				OwnerTypeName = GetType().Name,
				ParentDownloader = ParentDownloader,
				TempFolder = ParentDownloader.ParentPublisher.LocalTempFolderAbsolutePath,
				RKeeperDir = ParentDownloader.Settings.LocalDir,
				OnItemProcessed = OnQueueItemProcessed
			};

			queue = new RKeeperFromChainDataProcessingQueue(dataProcessingContext) { OverwriteExistingItems = true };
		}

		/// <summary>
		/// Callback for each finished queue item; wraps the item in a response.
		/// </summary>
		private void OnQueueItemProcessed(RKeeperFromChainDataProcessingQueue sender, RKeeperFromChainDataProcessingItem item)
		{
			var response = new PublisherResponse(ResponseType.DownloadData,
				Guid.Empty,
				string.Empty,
				ParentDownloader.ParentPublisher.CurrentOrganizationID,
				string.Empty,
				null);

			response.SetTag(item);

			// Without a duplex connection or a transmitter, the response is dropped.
			if (ParentWorker.ParentPublisher.PublisherSettings.UseDuplexConnection && ParentDownloader.ResponseTransmitter != null)
			{
				ParentDownloader.ResponseTransmitter.AddResponse(response);
			}
		}

		#region DownloaderDataProcessor Members

		public override void ProcessData(byte[] data)
		{
			// Random file name without its extension gives a unique subfolder, so concurrent calls
			// do not share extracted files.
			var tmpFolder = Path.Combine(ParentDownloader.ParentPublisher.LocalTempFolderAbsolutePath, Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));

			RKeeperFromChainDownloaderDataProcessorLocalState localState =
				ParentDownloader.ParentPublisher.GetLocalState<RKeeperFromChainDownloaderDataProcessorLocalState>();

			try
			{
				RmsHelper.CreateTempFolder(tmpFolder);
				Zip1251.ExtractZipFile(data, tmpFolder);
				var files = RmsHelper.ConvertToFileItems(RmsHelper.GetFiles(GetFilesMasks(), ParentDownloader.ParentPublisher.CurrentOrganizationID, tmpFolder));

				// An empty list only logs a warning and is still passed to the queue.
				if (files.Count == 0)
				{
					LOG.WarnFormat("Not found files for organization '{0}'. Nothing to publish.",
						ParentDownloader.ParentPublisher.CurrentOrganizationID);
				}

				this.queue.AddForProcessing(files);
			}
			finally
			{
				RmsHelper.DeleteTempFolder(tmpFolder);

				// The state path comes from DataSenderLocalStateType, the same type that was
				// loaded above.
				if (localState != null)
				{
					ObjectStateSaver.SaveObjectState(ParentDownloader.ParentPublisher.GetLocalStateFilePath(DataSenderLocalStateType),
						localState);
				}
			}
		}

		protected override Type DataSenderLocalStateType
		{
			get { return typeof(RKeeperFromChainDownloaderDataProcessorLocalState); }
		}

		#endregion
	}

	/// <summary>
	/// Signature the queue uses to report each processed item, matched by OnQueueItemProcessed.
	/// </summary>
	public delegate void ItemProcessedDelegate(RKeeperFromChainDataProcessingQueue sender, RKeeperFromChainDataProcessingItem item);
}
