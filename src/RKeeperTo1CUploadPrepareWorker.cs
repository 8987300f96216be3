/*
 * Turns sales from an R-Keeper database into export files and packages them for upload.
 * UploadSales holds the publisher's user lock while it writes the current organization's whole
 * operational day, as one session, into the intermediate export folder. GetDataForUploading zips
 * the organization's sale files from a temp copy of that folder and persists their list.
 * OnOperationCompleteSuccesfull later uses that list to move the originals into the processed
 * subfolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using braratroWelveDexInterface;

using braratroWelveDexIntegration;

using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Data;
using Brarovo.Framework.Xml;
using Brarovo.StoreHouseInterface;

namespace Brarovo.Integration.Publisher
{
	public sealed class RKeeperTo1CUploadPrepareWorker : UploadPrepareWorker, IRKeeperTo1CUploadPrepareWorker
	{
		private enum LockedSate
		{
			LOCKED = 0,
			UNLOCKED = 1
		}

		/// <summary>
		/// Null if Initialize is given another type; every later read of IntermediateExportFolder
		/// then throws.
		/// </summary>
		private RKeeperTo1CUploadPrepareWorkerSettings settings;

		private const int CONNECT_RETRY_LIMIT = 10;

		private const int CONNECT_PAUSE_IN_MS = 5000;

		void IRKeeperTo1CUploadPrepareWorker.UploadSales(string dbPath)
		{
			this.EnsureLockedState(LockedSate.LOCKED);
			// The shared static crypter is cleared only for the export and restored in finally, so
			// other users of XMLHelper get their value back even if the export throws.
			var oldCrypter = XMLHelper.Crypter;
			try
			{
				XMLHelper.Crypter = null;
				var loader = new iLoader
				{
					XmlSavePath = settings.IntermediateExportFolder
				};

				var sales = ImportFromRKeeper.LoadSales(dbPath, ParentUploader.ParentPublisher.CurrentOrganizationID, false, true);

				// импортируем весь день сразу в одну смену
				braratroWelveDexIntegration.braratroWelveDexIntegration.ExportOperationalDayWithOneSession(loader, sales);

			}
			finally
			{
				XMLHelper.Crypter = oldCrypter;
				// Unlocked whether or not the export succeeds.
				this.EnsureLockedState(LockedSate.UNLOCKED);
			}
		}

		public override IXmlStored CreateSettings()
		{
			return new RKeeperTo1CUploadPrepareWorkerSettings();
		}

		public override void Initialize(IXmlStored settingsObj)
		{
			EntitiesRegistry.RegisterClasses();
			TransferEntitiesRegistry.RegisterClasses();
			EntityManager.EntitiesProviderFactory = new RmsEntitiesProviderFactory();
			this.settings = settingsObj as RKeeperTo1CUploadPrepareWorkerSettings;
		}

		public override byte[] GetDataForUploading()
		{
			// state is fetched before the temp folder is made so the outer finally can persist the
			// LastProcessed list set by CheckForExport even if zipping fails;
			// OnOperationCompleteSuccesfull relies on that saved list.
			RKeeperTo1CUploadPrepareWorkerLocalState state = null;
			try
			{
				state = ParentUploader.ParentPublisher.GetLocalState<RKeeperTo1CUploadPrepareWorkerLocalState>();
				string tempFolder = Path.Combine(ParentUploader.ParentPublisher.LocalTempFolderAbsolutePath, Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));
				RmsHelper.CreateTempFolder(tempFolder);
				try
				{
					// Returns null, not an empty archive, when no sale file for the organization
					// was found; the temp folder is deleted in both cases.
					if (this.CheckForExport(state, tempFolder, ParentUploader.ParentPublisher.CurrentOrganizationID))
						return Zip1251.ZipDirInMem(tempFolder);
					return null;
				}
				finally
				{
					RmsHelper.DeleteTempFolder(tempFolder);
				}
			}
			finally
			{
				if (state != null)
					ObjectStateSaver.SaveObjectState(ParentUploader.ParentPublisher.GetLocalStateFilePath(RelatedDataProcessorType), state);
			}
		}

		public override string GetDataDescription(object state)
		{
			return RmsHelper.GetDataDescription((RKeeperTo1CUploadPrepareWorkerLocalState) state);
		}

		public override string DisplayName
		{
			get
			{
				return "Выгрузка продаж из UCS RKeeper в 1С КУТ/ЗУП";
			}
		}

		public override Type RelatedDataProcessorType
		{
			get
			{
				return typeof (RKeeperTo1CUploadPrepareWorkerLocalState);
			}
		}

		public override void OnOperationCompleteSuccesfull()
		{
			base.OnOperationCompleteSuccesfull();
			// LastProcessed holds paths inside the already deleted temp folder, so each name is
			// rebased onto the intermediate export folder to move the originals, e.g.
			// <temp>\12_sale.dat becomes <export>\12_sale.dat.
			var processedFiles = new List<FileInfoEx>(ParentUploader.ParentPublisher.GetLocalState<RKeeperTo1CUploadPrepareWorkerLocalState>().LastProcessed);
			processedFiles.ForEach(item => item.Name = Path.Combine(this.settings.IntermediateExportFolder, Path.GetFileName(item.Name)));
			RmsHelper.MoveFilesToProcessed(processedFiles, this.settings.IntermediateExportFolder, true);
		}

		public override string ExportFileName
		{
			get
			{
				return "IIKO_CH.xml";
			}
		}

		/// <summary>
		/// Tries SetUserLock up to CONNECT_RETRY_LIMIT times and sleeps CONNECT_PAUSE_IN_MS after
		/// each refusal, so a lock that is never granted blocks the thread for 10 × 5000 ms = 50 s
		/// before false is returned.
		/// </summary>
		private bool EnsureLockedState(RKeeperTo1CUploadPrepareWorker.LockedSate state)
		{
			for (int index = 0; index < CONNECT_RETRY_LIMIT; ++index)
			{
				if (this.ParentUploader.ParentPublisher.SetUserLock(state == LockedSate.LOCKED))
					return true;
				Thread.Sleep(CONNECT_PAUSE_IN_MS);
			}
			return false;
		}

		/// <summary>
		/// A missing export folder gives an empty list and false; LastProcessed is overwritten
		/// either way.
		/// </summary>
		private bool CheckForExport(RKeeperTo1CUploadPrepareWorkerLocalState state, string tempFolder, string organizationID)
		{
			DirectoryInfo directory = new DirectoryInfo(this.settings.IntermediateExportFolder);
			if (directory.Exists)
			{
				foreach (FileInfo file in directory.GetFiles())
					file.CopyTo(Path.Combine(tempFolder, file.Name), true);
			}

			var lastProcessed = RmsHelper.GetFiles(RmsHelper.SaleMasks, organizationID, tempFolder);
			state.LastProcessed = lastProcessed;

			return lastProcessed.Count > 0;
		}
	}
}
