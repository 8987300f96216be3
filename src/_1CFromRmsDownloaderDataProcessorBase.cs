/*
 * Receiving side of the export. It reads the sender's local state from the container metadata and
 * records its LastProcessedRevision as accepted. DefaultGetUserDefineResponseTag returns that
 * revision, and the sender stores it as confirmed. ProcessData unzips the payload into a temp
 * folder, keeps only files for the current organization, and either encrypts and publishes them or
 * copies them into the downloader's local folder.
 */
using Brarovo.Framework.Common;
using Brarovo.Framework.Data;
using Brarovo.Framework.Logging;
using Brarovo.Framework.Xml;
using braratroWelveDexIntegration;
using System;
using System.Collections.Generic;
using System.IO;

namespace Brarovo.Integration.Publisher
{
	public abstract class _1CFromRmsDownloaderDataProcessorBase : DownloaderDataProcessor
	{
		public _1CFromRmsDownloaderDataProcessorSettings Settings { get; private set; }

		public override IXmlStored CreateSettings()
		{
			return new _1CFromRmsDownloaderDataProcessorSettings();
		}

		public override void Initialize(IXmlStored settingsObj)
		{
			Settings = settingsObj as _1CFromRmsDownloaderDataProcessorSettings;
		}

		/// <summary>
		/// The sender state must be the export worker's local state type, or the cast throws. A
		/// missing revision throws before the local state is changed.
		/// </summary>
		public override void ProcessCryptoContainerMetaData(string metadata)
		{
			string oid;
			object senderState;
			GetOrganizationAndLocalStateFromMetadata(metadata, out oid, out senderState);
			RmsTo1CUploadPrepareWorkerBaseLocalState rmsTo1CUploadPrepareWorkerBaseLocalState = (RmsTo1CUploadPrepareWorkerBaseLocalState)senderState;
			if (!rmsTo1CUploadPrepareWorkerBaseLocalState.LastProcessedRevision.HasValue)
			{
				throw new BrarovoException("Revision must be specified for downloaded data");
			}
			_1CFromRmsDownloaderDataProcessorLocalState localState = ParentWorker.ParentPublisher.GetLocalState<_1CFromRmsDownloaderDataProcessorLocalState>();
			localState.LastAcceptedRevision = rmsTo1CUploadPrepareWorkerBaseLocalState.LastProcessedRevision.Value;
			ObjectStateSaver.SaveObjectState(ParentWorker.ParentPublisher.GetLocalStateFilePath(typeof(_1CFromRmsDownloaderDataProcessorLocalState)), localState);
		}

		public override void DefaultGetUserDefineResponseTag(PublisherResponse response)
		{
			_1CFromRmsDownloaderDataProcessorLocalState localState = ParentWorker.ParentPublisher.GetLocalState<_1CFromRmsDownloaderDataProcessorLocalState>();
			// This tag is what the sender's OnAcceptResponse reads as LastAcceptedByPeerRevision.
			response.SetTag(localState.LastAcceptedRevision);
		}

		/// <summary>
		/// The temp folder is random under the local temp folder and is always deleted. With
		/// CryptOnPublish, publishing is still called when no files match, after a warning.
		/// </summary>
		public override void ProcessData(byte[] data)
		{
			string tempFolder = Path.Combine(ParentDownloader.ParentPublisher.LocalTempFolderAbsolutePath, Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));
			try
			{
				RmsHelper.CreateTempFolder(tempFolder);
				Zip1251.ExtractZipFile(data, tempFolder);
				List<FileInfoEx> files = RmsHelper.GetFiles(RmsHelper.RmsTo1CFilesMasks, ParentDownloader.ParentPublisher.CurrentOrganizationID, tempFolder);
				if (Settings.CryptOnPublish)
				{
					if (files.Count == 0)
					{
						LOG.WarnFormat("Not found files for organization '{0}'. Nothing to publish.", ParentDownloader.ParentPublisher.CurrentOrganizationID);
					}
					RmsHelper.CryptAndPublish(files, ParentDownloader.Settings.LocalDir, ParentDownloader.ParentPublisher.Crypter, GetType());
				}
				else
				{
					foreach (FileInfoEx item in files)
					{
						// A failed copy is logged and rethrown, so the container is not confirmed;
						// existing files with the same name are overwritten.
						try
						{
							string destFileName = Path.Combine(ParentDownloader.Settings.LocalDir, Path.GetFileName(item.Name));
							File.Copy(item.Name, destFileName, true);
						}
						catch (Exception ex)
						{
							LOG.ErrorFormat("Cannot copy file: {0}, error: {1}", item.Name, ex);
							throw;
						}
					}
				}
			}
			finally
			{
				RmsHelper.DeleteTempFolder(tempFolder);
			}
		}
	}
}
