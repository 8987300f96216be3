/*
 * Base worker that uploads files already present in the settings' ExportFolder.
 * GetDataForUploading keeps the current organization's files that match the subclass masks,
 * records them in the local state and returns them packed. OnOperationCompleteSuccesfull later
 * moves exactly those recorded files to processed. GetExtraUploadFiles lists the other .dat files
 * that are sent unpacked, and each one is moved on its own when it completes. Subclasses supply
 * the masks and may replace the packing step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto;
using Brarovo.Framework.Xml;
using braratroWelveDexInterface;
using braratroWelveDexIntegration;

namespace Brarovo.Integration.Publisher
{
	public abstract class _1CToRmsUploadPrepareWorkerBase : UploadPrepareWorker
	{
		public _1CToRmsUploadPrepareWorkerSettings Settings { get; private set; }

		public override IXmlStored CreateSettings()
		{
			return new _1CToRmsUploadPrepareWorkerSettings();
		}

		public override void Initialize(IXmlStored settingsObj)
		{
			Settings = settingsObj as _1CToRmsUploadPrepareWorkerSettings;
		}

		public override string GetLastDataDescription()
		{
			return GetDataDescription(ParentUploader.ParentPublisher.GetLocalState<_1CToRmsUploadPrepareWorkerLocalState>());
		}

		public override string GetDataDescription(object state)
		{
			return RmsHelper.GetDataDescription((_1CToRmsUploadPrepareWorkerLocalState)state);
		}

		public override void WriteCryptoContainerMetadata(XmlWriter writer)
		{
			base.WriteCryptoContainerMetadata(writer);
			var localState = ParentUploader.ParentPublisher.GetLocalState<_1CToRmsUploadPrepareWorkerLocalState>();
			ObjectStateSaver.SaveObjectState(writer, localState);
		}

		/// <summary>
		/// The default decrypts the containers and zips them; a subclass may override this with its
		/// own packing.
		/// </summary>
		protected virtual byte[] GetUploadFilesContentCompressed(IEnumerable<FileInfoEx> files, CrypterBase crypter, string tempDir)
		{
			return RmsHelper.DecryptContainersAndZip(files, crypter, tempDir);
		}

		public override byte[] GetDataForUploading()
		{
			var state = ParentUploader.ParentPublisher.GetLocalState<_1CToRmsUploadPrepareWorkerLocalState>();
			// A random temporary subfolder, deleted in finally on every path.
			var tempDir = Path.Combine(ParentUploader.ParentPublisher.LocalTempFolderAbsolutePath, Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));

			try
			{
				LOG.Debug("Get files list from " + Settings.ExportFolder);

				// LastProcessed is replaced on every call, so completion handling uses the list
				// from the latest call.
				state.LastProcessed = RmsHelper.GetFiles(Get1CToRmsFilesMasks(), ParentUploader.ParentPublisher.CurrentOrganizationID,
					Settings.ExportFolder);

				LOG.DebugFormat("Found {0} files to upload", state.LastProcessed.Count);

				// There is no catch, so exceptions reach the caller, but the finally block still
				// deletes the folder and saves the state first.
				if (state.LastProcessed.Count > 0)
					return GetUploadFilesContentCompressed(state.LastProcessed, ParentUploader.ParentPublisher.Crypter, tempDir);
			}
			finally
			{
				RmsHelper.DeleteTempFolder(tempDir);

				if (state != null)
					ObjectStateSaver.SaveObjectState(ParentUploader.ParentPublisher.GetLocalStateFilePath(typeof(_1CToRmsUploadPrepareWorkerLocalState)), state);
			}

			// null means no matching files were found.
			return null;
		}

		public override void OnOperationCompleteSuccesfull()
		{
			var state = ParentUploader.ParentPublisher.GetLocalState<_1CToRmsUploadPrepareWorkerLocalState>();
			// Depends on the LastProcessed list saved by the last GetDataForUploading call.
			RmsHelper.MoveFilesToProcessed(state.LastProcessed, Settings.ExportFolder, true);
		}

		/// <summary>
		/// Определить список дополнительных файлов для выгрузки (без упаковки)
		/// </summary>
		public override string[] GetExtraUploadFiles()
		{
			// The log lists every file in the folder, not only the .dat files.
			LOG.Info("GetExtraUploadFiles, Files in direcory: " + String.Join(",", Directory.GetFiles(Settings.ExportFolder)));
			// Keeps the .dat files of the current organization except the MENU and STAFF types, so
			// a MENU file for this organization is left out.
			return Directory
				.GetFiles(Settings.ExportFolder, "*.dat")
				.Select(i => FileItem.CreateFromFilePath(i))
				.Where(
					i =>
					i.PointOfSaleId == ParentUploader.ParentPublisher.CurrentOrganizationID
					&& i.FileType != FileType.MENU
					&& i.FileType != FileType.STAFF)
				.Select(i => i.FullPath)
				.ToArray();
		}


		public override void OnOperationCompleteSuccesfull(string file)
		{
			// Wraps the single completed extra file so it uses the same move-to-processed routine.
			RmsHelper.MoveFilesToProcessed(new List<FileItem>() { FileItem.CreateFromFilePath(file) }, Settings.ExportFolder, true);
		}


		/// <summary>
		/// Возвращает список фильтров файлов выгружаемых из 1С.
		/// </summary>
		protected abstract string[] Get1CToRmsFilesMasks();
	}

	[Serializable]
	public class _1CToRmsUploadPrepareWorkerLocalState
	{
		/// <summary>
		/// Null until the first GetDataForUploading call sets it.
		/// </summary>
		[XmlIgnore]
		private List<FileInfoEx> lastProcessed;

		/// <summary>
		/// Последние обработанные файлы.
		/// </summary>
		public List<FileInfoEx> LastProcessed
		{
			get { return lastProcessed; }
			set { lastProcessed = value; }
		}
	}
}
