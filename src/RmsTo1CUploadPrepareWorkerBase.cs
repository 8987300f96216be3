/*
 * Base for workers that export RMS data as zipped XML files for the publisher. It tracks the last
 * revision it sent and the last one the peer confirmed. Each cycle goes through
 * GetDataForUploading, which loads the local state and waits while a sent revision is unconfirmed.
 * It then checks that the RMS department matches the current organization and calls
 * CheckForExport. Subclass overrides of CheckForExport are expected to use BeforeExport and
 * ExportToTempFolder. Confirmation comes back through OnAcceptResponse as the receiver's response
 * tag. There are also direct export paths used through IRmsTo1CUploadPrepareWorkerBase, and
 * OnLogResult reports every result to RMS as an event, holding back repeated errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;

using Brarovo.Data;
using Brarovo.Common;
using Brarovo.Common.Extensions;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto;
using Brarovo.Framework.Data;
using Brarovo.Framework.Logging;
using Brarovo.Framework.Xml;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository;
using log4net.Core;

using braratroWelveDexInterface;
using braratroWelveDexIntegration;
using Remote.Utils;

namespace Brarovo.Integration.Publisher
{
	public abstract partial class RmsTo1CUploadPrepareWorkerBase : UploadPrepareWorker, IRmsTo1CUploadPrepareWorkerBase
	{
		/// <summary>
		/// Loaded from the publisher in GetDataForUploading and UpdateExportConfig. CheckForExport,
		/// ExportToTempFolder and OnLogResult read it and assume one of those has already run.
		/// </summary>
		private RmsTo1CUploadPrepareWorkerBaseLocalState currentState;
		/// <summary>
		/// Counts how long the export has waited for peer confirmation. It starts on the first
		/// skipped cycle and is reset as soon as an export proceeds.
		/// </summary>
		private readonly Stopwatch timer = new Stopwatch();
		/// <summary>
		/// 30 × 60 × 1000 = 1,800,000 ms, or 30 minutes. An error event with the same text is not
		/// sent to RMS again within this window.
		/// </summary>
		private const uint EVENT_CUT_TIMEOUT = 30 * 60 * 1000;
		/// <summary>
		/// After 4 hours of waiting, the next cycle exports anyway, without confirmation of the
		/// previous one.
		/// </summary>
		private TimeSpan maxUploadingTimeout = new TimeSpan(4, 0, 0); // waiting for response timeouts
		//хранение выгружаемых событий
		private readonly Dictionary<string, DateTime> loggedMessages = new Dictionary<string, DateTime>();

		/// <summary>
		/// Assigned by Initialize through an "as" cast.
		/// </summary>
		public RmsTo1CUploadPrepareWorkerSettings Settings { get; private set; }

		public override IXmlStored CreateSettings()
		{
			return new RmsTo1CUploadPrepareWorkerSettings();
		}

		/// <summary>
		/// Returns the revision to export from: the last peer-confirmed one, or the processed one
		/// if none is confirmed yet. On first run the processed and confirmed revisions are seeded with
		/// the current one, so the first export starts at "now" and not from zero, and waits for no
		/// confirmation of what was never sent.
		/// </summary>
		protected int BeforeExport(string exportData, out int lastProcessedRevision)
		{
			// Example after a long wait: processed 600 and accepted 550 gives a return of 550. The
			// unconfirmed range from 550 is then exported again, not skipped.
			if (!CurrentState.LastProcessedRevision.HasValue)
				CurrentState.LastProcessedRevision = CurrentState.LastAcceptedByPeerRevision = GetCurrentRevision();
			lastProcessedRevision = CurrentState.LastProcessedRevision.Value;
			int exportFromRevision = CurrentState.LastAcceptedByPeerRevision ?? lastProcessedRevision;

			LOG.Debug($"Try export {exportData} by lastProcessedRevision = {lastProcessedRevision}, where lastAcceptedByPeerRevision = {exportFromRevision}");
			return exportFromRevision;
		}

		/// <summary>
		/// The cache mode defaults to SYNCED unless the settings give one. EMPTY starts a light
		/// client with no entity types and a 60,000 ms timeout. Any other mode starts no client
		/// here before connecting. The day-change subscription made here is removed in CleanUp.
		/// </summary>
		public override void Initialize(IXmlStored settingsObj)
		{
			Settings = settingsObj as RmsTo1CUploadPrepareWorkerSettings;

			EntityCacheMode cacheMode = EntityCacheMode.SYNCED;

			if (Settings != null && Settings.RmsConnection != null)
			{
				if (Settings.RmsConnection.EntityCacheMode.HasValue)
				{
					cacheMode = Settings.RmsConnection.EntityCacheMode.Value;
				}
			}

			if (cacheMode == EntityCacheMode.EMPTY)
			{
				RmsHelper.InitLightClient(new List<Type>(), (int)TimeSpan.FromSeconds(60).TotalMilliseconds);
			}
			else if (cacheMode == EntityCacheMode.SYNCED)
			{
				RmsHelper.InitBlindClient(true);
			}

			RmsHelper.ConnectToRms(Settings.RmsConnection);
			OperationalDayManager.INSTANCE.StateChange += OnOperationalDayManagerStateChange;
		}

		/// <summary>
		/// Asks the uploader to run right away instead of waiting for its schedule.
		/// </summary>
		public override void InitializeOrganization(string organizationID)
		{
			ParentUploader.SetImmediateOperation();
		}

		public override void CleanUp()
		{
			OperationalDayManager.INSTANCE.StateChange -= OnOperationalDayManagerStateChange;
			base.CleanUp();
			RmsHelper.DisconnectFromRms();
		}

		/// <summary>
		/// A change of operational day triggers an immediate run for every organization. Each run
		/// is scheduled under its organization's ID, so CurrentOrganizationID is left at the last
		/// one. The finally block makes sure LeaveOperation runs even if scheduling throws.
		/// </summary>
		private void OnOperationalDayManagerStateChange()
		{
			try
			{
				ParentUploader.ParentPublisher.EnterToOperation();

				foreach (var oid in ParentUploader.ParentPublisher.OrganizationIDs)
				{
					ParentUploader.ParentPublisher.CurrentOrganizationID = oid;
					ParentUploader.SetImmediateOperation();
				}
			}
			finally
			{
				ParentUploader.ParentPublisher.LeaveOperation();
			}
		}

		/// <summary>
		/// A negative revision means it is not known yet. Only the non-caching entity manager is
		/// asked to refresh it. Otherwise the negative value is returned unchanged.
		/// </summary>
		protected static int GetCurrentRevision()
		{
			if (EntityManager.INSTANCE.EntitiesUpdateRevision < 0)
			{
				NonCacheEntityManager emptyEm = EntityManager.INSTANCE as NonCacheEntityManager;
				if (emptyEm != null)
				{
					emptyEm.UpdateCurrentRevision();
				}
			}

			return EntityManager.INSTANCE.EntitiesUpdateRevision;
		}

		/// <summary>
		/// Base behaviour: sets up the history log next to the temp folder, starts UploadNumber at
		/// 1 when it is unset, and returns false. Without an override, nothing is ever zipped.
		/// </summary>
		protected virtual bool CheckForExport(string tempFolder)
		{
			RmsTo1CHistory.Init(tempFolder);
			currentState.UploadNumber = currentState.UploadNumber ?? 1;

			return false;
		}

		public override string GetLastDataDescription()
		{
			return GetDataDescription(ParentUploader.ParentPublisher.GetLocalState<RmsTo1CUploadPrepareWorkerBaseLocalState>());
		}

		/// <summary>
		/// The state passed in must be the sender's local state type, or the cast throws.
		/// </summary>
		public override string GetDataDescription(object state)
		{
			return RmsHelper.GetDataDescription((RmsTo1CUploadPrepareWorkerBaseLocalState)state);
		}

		/// <summary>
		/// The full local state goes into the container metadata after the base metadata. The
		/// receiving processor reads LastProcessedRevision from there and fails if it is missing.
		/// </summary>
		public override void WriteCryptoContainerMetadata(XmlWriter writer)
		{
			base.WriteCryptoContainerMetadata(writer);

			RmsTo1CUploadPrepareWorkerBaseLocalState localState = ParentUploader.ParentPublisher.GetLocalState<RmsTo1CUploadPrepareWorkerBaseLocalState>();
			ObjectStateSaver.SaveObjectState(writer, localState);
		}

		protected RmsTo1CUploadPrepareWorkerBaseLocalState CurrentState
		{
			get
			{
				return currentState;
			}
		}

		/// <summary>
		/// Example: processed 600, accepted 550 and the timer at 1h gives null, so nothing is
		/// uploaded. Once 4h have passed, or the peer confirms 600, the timer resets and the export
		/// runs. A null LastProcessedRevision never waits.
		/// </summary>
		public override byte[] GetDataForUploading()
		{
			this.currentState = ParentUploader.ParentPublisher.GetLocalState<RmsTo1CUploadPrepareWorkerBaseLocalState>();

			// если мы ждем еще обработки последней выгрузки и таймаут до последней выгрузки еще не вышел – попробуем подождать
			if (currentState.LastProcessedRevision != null
				&& currentState.LastProcessedRevision != currentState.LastAcceptedByPeerRevision
				&& this.timer.Elapsed < this.maxUploadingTimeout)
			{
				LOG.DebugFormat("LastAcceptedByPeerRevision ({0}) != LastProcessedRevision ({1}). Export will be skipped."
					, currentState.LastAcceptedByPeerRevision == null ? "null" : currentState.LastAcceptedByPeerRevision.Value.ToString()
					, currentState.LastProcessedRevision);

				if (!this.timer.IsRunning)
				{
					LOG.DebugFormat("Start timer.");
					this.timer.Start();
				}

				LOG.DebugFormat("Timer elapsed {0}.", this.timer.Elapsed.ToString(@"hh\:mm\:ss"));
				return null;
			}

			LOG.DebugFormat("Reset timer.");
			this.timer.Reset();

			// Each cycle uses a fresh folder with a random name under the publisher's local temp
			// folder.
			string tempFolder = Path.Combine(ParentUploader.ParentPublisher.LocalTempFolderAbsolutePath, Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));
			try
			{
				RmsHelper.ConnectToRms(Settings.RmsConnection);
				string rmsDepOrg = Brarovo.Data.ServiceClientFactory.BrarovoSetupService.GetDepartmentId().CallSync();
				// The department check ignores case. On a mismatch it throws before anything is
				// exported, but the finally block still saves state and removes the folder.
				if (string.Compare(rmsDepOrg, ParentUploader.ParentPublisher.CurrentOrganizationID, true) != 0)
				{
					throw new BrarovoException(string.Format("Rms department Id ({0}) not equals current organization Id ({1})",
						rmsDepOrg, ParentUploader.ParentPublisher.CurrentOrganizationID));
				}

				RmsHelper.CreateTempFolder(tempFolder);

				if (CheckForExport(tempFolder))
				{
					// The zip is built in memory before the finally block deletes the folder.
					return Zip1251.ZipDirInMem(tempFolder);
				}

				return null;
			}
			finally
			{
				//чтобы всегда сохранять номер след. запроса даже при ошибке
				ObjectStateSaver.SaveObjectState(ParentUploader.ParentPublisher.GetLocalStateFilePath(typeof(RmsTo1CUploadPrepareWorkerBaseLocalState)), currentState);
				RmsHelper.DeleteTempFolder(tempFolder);
			}
		}

		/// <summary>
		/// A subclass passes a method that writes its export XML through the loader into the temp
		/// folder.
		/// </summary>
		protected delegate void ExportDelegate(iLoader loader);

		/// <summary>
		/// XMLHelper.Crypter is cleared only for the export call and restored even if it throws.
		/// UploadNumber goes up only when exportMethod completes. The return value tells
		/// CheckForExport whether any files for the current organization were produced.
		/// </summary>
		protected bool ExportToTempFolder(string tempFolder, int exportedRevision, ExportDelegate exportMethod)
		{
			CrypterBase crypter = XMLHelper.Crypter;
			try
			{
				XMLHelper.Crypter = null;

				iLoader loader = new iLoader();
				loader.XmlSavePath = tempFolder;

				exportMethod(loader);

				// увеличиваем номер запроса
				CurrentState.UploadNumber = CurrentState.UploadNumber + 1;
			}
			finally
			{
				XMLHelper.Crypter = crypter;
			}

			if (ParentUploader == null || ParentUploader.ParentPublisher == null
				|| !ParentUploader.ParentPublisher.PublisherSettings.UseDuplexConnection || ParentUploader.ResponseTransmitter == null)
			{
				// If peer channel does not exist we just trust that everything is OK
				// because otherwise we will never succed to upload more data
				CurrentState.LastAcceptedByPeerRevision = exportedRevision;
			}

			// Only files matching the RMS-to-export masks for the current organization count. They
			// are kept as LastProcessed for the OnLogResult event text and the container metadata.
			List<FileInfoEx> lastUpdatedFiles = RmsHelper.GetFiles(
				RmsHelper.RmsTo1CFilesMasks, ParentUploader.ParentPublisher.CurrentOrganizationID, tempFolder);
			CurrentState.LastProcessed = lastUpdatedFiles;

			if (lastUpdatedFiles.Count == 0)
			{
				LOG.ErrorFormat("No files for export.");
			}

			// Runs even for an empty list, so the empty case is only logged.
			RmsTo1CHistory.LogExportFiles(lastUpdatedFiles);

			return lastUpdatedFiles.Count > 0;
		}

		/// <summary>
		/// Acts only when the base accepts the response and its type is OK. The tag is the
		/// receiver's LastAcceptedRevision, set in DefaultGetUserDefineResponseTag. It is saved at
		/// once as the peer-accepted revision, which ends the wait in GetDataForUploading once it
		/// equals LastProcessedRevision. Every other case returns false.
		/// </summary>
		public override bool OnAcceptResponse(PublisherResponse response)
		{
			LOG.Debug("We have got a peer response - just proceed...");
			if (base.OnAcceptResponse(response))
			{
				LOG.DebugFormat("Response type: {0}", response.ResponseType.ToString());
				switch (response.ResponseType)
				{
					case ResponseType.OK:
					{
						RmsTo1CUploadPrepareWorkerBaseLocalState localState = ParentUploader.ParentPublisher.GetLocalState<RmsTo1CUploadPrepareWorkerBaseLocalState>();
						localState.LastAcceptedByPeerRevision = response.GetTag<int>();
						ObjectStateSaver.SaveObjectState(ParentUploader.ParentPublisher.GetLocalStateFilePath(typeof(RmsTo1CUploadPrepareWorkerBaseLocalState)), localState);
						return true;
					}
				}
			}
			return false;
		}

		public override void OnOperationCompleteSuccesfull()
		{
			base.OnOperationCompleteSuccesfull();
			// currentState stays null until GetDataForUploading or UpdateExportConfig loads it, so
			// there is nothing to save before then.
			if(currentState != null)
				ObjectStateSaver.SaveObjectState(ParentUploader.ParentPublisher.GetLocalStateFilePath(typeof(RmsTo1CUploadPrepareWorkerBaseLocalState)), currentState);
		}

		#region IRmsTo1CUploadPrepareWorkerBase

		List<CafeSessionExt> IRmsTo1CUploadPrepareWorkerBase.GetAllSessions()
		{
			// Takes every session that ended up to one day ahead of now. A null reply is passed on
			// as null. Otherwise the sessions are sorted by close time, oldest first.
			var sessions = Brarovo.Data.TransferServiceClientFactory.ExportService.SelectSessionsByEndDate(DateTime.MinValue, DateTime.Now.AddDays(1), ClientInfo.CoffeHouse()).CallSync();
			if (sessions == null)
			{
				return null;
			}

			if (sessions.Count > 1)
			{
				sessions.Sort((opDay1, opDay2) => opDay1.DateTimeClosed.GetValueOrFakeDefault().CompareTo(opDay2.DateTimeClosed.GetValueOrFakeDefault()));
			}

			List<CafeSessionExt> result = new List<CafeSessionExt>(sessions.Count);
			foreach (var item in sessions)
			{
				result.Add(new CafeSessionExt(item));
			}

			return result;
		}

		/// <summary>
		/// Exports the given sessions directly, without touching the revision state. It writes them
		/// for each organization into one folder under the system temp path. Then it builds a
		/// crypto container and either uploads it or returns its bytes keyed by file name. The temp
		/// folder is deleted and the crypter restored whether or not this succeeds.
		/// </summary>
		void IRmsTo1CUploadPrepareWorkerBase.DoExportDirect(List<CafeSessionExt> sessions, bool exportSales, out Dictionary<string, byte[]> data
			, bool uploadToRemoteResource)
		{
			LOG.DebugFormat("DoExportDirect: count={0}, {1}, {2}", sessions.Count, exportSales, uploadToRemoteResource);
			data = new Dictionary<string, byte[]>();

			string tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			RmsHelper.CreateTempFolder(tempFolder);

			CrypterBase crypter = XMLHelper.Crypter;
			try
			{
				XMLHelper.Crypter = null;

				iLoader loader = new iLoader();
				loader.XmlSavePath = tempFolder;

				RmsHelper.ConnectToRms(Settings.RmsConnection);

				foreach (var oid in ParentUploader.ParentPublisher.OrganizationIDs)
				{
					ParentUploader.ParentPublisher.CurrentOrganizationID = oid;
					// Every session must have an Id, or Value throws.
					List<Guid> ids = sessions.Select(i => i.Id.Value).ToList();
					List<ExternalCafeSession> exportSessions = Brarovo.Data.TransferServiceClientFactory.ExportService.ExportSessionByIds(
						ids, ClientInfo.CoffeHouse(), ParentUploader.ParentPublisher.GetLocalState<RmsTo1CUploadPrepareWorkerBaseLocalState>().UploadSalesNumber).CallSync();

					braratroWelveDexIntegration.braratroWelveDexIntegration.ExportOperationalDayWithOneSession(loader, exportSessions, SaleSortMode.ByBusinessDays);
				}

				List<FileInfoEx> processed = RmsHelper.GetFiles(
					RmsHelper.RmsTo1CFilesMasks, ParentUploader.ParentPublisher.CurrentOrganizationID, tempFolder);
				// An export that produced no matching files throws, so no empty container is ever
				// built.
				if (processed.Count == 0)
				{
					throw new BrarovoException("Нет данных для экспорта.");
				}
				byte[] zipData = Zip1251.ZipDirInMem(tempFolder);

				string fileName = ParentUploader.ParentPublisher.GetUniqueFileName(ExportFileName);
				fileName = Path.Combine(tempFolder, fileName);
				string error;
				if (!CryptoContainerHelper.WriteContainer(ParentUploader.ParentPublisher.Crypter,
					zipData, out error, fileName, GetType(), writer => {
						base.WriteCryptoContainerMetadata(writer);

						// The metadata state is new and carries only the processed file list.
						RmsTo1CUploadPrepareWorkerBaseLocalState state = new RmsTo1CUploadPrepareWorkerBaseLocalState();
						state.LastProcessed = processed;
						ObjectStateSaver.SaveObjectState(writer, state);
					}))
				{
					throw new BrarovoException("Crypto container creation failed: " + error);
				}

				if (uploadToRemoteResource)
				{
					ParentUploader.UploadData(fileName);
				}
				else
				{
					data.Add(Path.GetFileName(fileName), File.ReadAllBytes(fileName));
				}
			}
			finally
			{
				XMLHelper.Crypter = crypter;
				RmsHelper.DeleteTempFolder(tempFolder);
			}
		}

		/// <summary>
		/// Example: if the date maps to revision 1200, both revisions become 1200. The wait check
		/// in GetDataForUploading then passes, and BeforeExport returns 1200, so the export starts
		/// from that date. The state is saved before the immediate upload, and the new revision is
		/// returned.
		/// </summary>
		public int UpdateExportConfig(DateTime startExportFromDate)
		{
			LOG.DebugFormat("UpdateExportConfig: {0}", startExportFromDate);
			
			int exportFromRevision = GetRevisionByDate(startExportFromDate);
			currentState = ParentUploader.ParentPublisher.GetLocalState<RmsTo1CUploadPrepareWorkerBaseLocalState>();
			currentState.LastAcceptedByPeerRevision = exportFromRevision;
			currentState.LastProcessedRevision = exportFromRevision;

			OnOperationCompleteSuccesfull();

			UploadSalesNow();
			
			LOG.DebugFormat("UpdateExportConfig end: {0}", exportFromRevision);

			return exportFromRevision;
		}

		/// <summary>
		/// Runs one normal export cycle on the spot. A null result, from a skipped or empty cycle,
		/// uploads nothing. Errors are logged and rethrown. tempFolder is only set once a container
		/// is built, hence the guard in finally.
		/// </summary>
		public void UploadSalesNow()
		{
			String tempFolder = null;

			LOG.Info("UpdateExportConfig: upload data");

			try
			{
				// upload now...
				byte[] zipData = GetDataForUploading();
				if (zipData != null)
				{
					string fileName = ParentUploader.ParentPublisher.GetUniqueFileName(ExportFileName);
					tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
					RmsHelper.CreateTempFolder(tempFolder);
					fileName = Path.Combine(tempFolder, fileName);
					string error;
					if (!CryptoContainerHelper.WriteContainer(ParentUploader.ParentPublisher.Crypter,
						zipData, out error, fileName, GetType(), writer => {
							base.WriteCryptoContainerMetadata(writer);

							ObjectStateSaver.SaveObjectState(writer, currentState);
						}))
					{
						throw new BrarovoException("Crypto container creation failed: " + error);
					}
					
					ParentUploader.UploadData(fileName);
				}
			}
			catch (Exception ex)
			{
				LOG.Error("Failed UpdateExportConfig", ex);
				throw;
			}
			finally
			{
				if (!string.IsNullOrEmpty(tempFolder))
				{
					RmsHelper.DeleteTempFolder(tempFolder);
				}
			}
		}

		#endregion

		/// <summary>
		/// The event text is the message if there is one, or else the exception chain joined with
		/// ", " ("A" with inner "B" gives "A, B"). On success with no message it is the names of
		/// the last processed files. Failures with the same text within 30 minutes are only
		/// debug-logged, and successes are always sent. Any failure while reporting is logged,
		/// never thrown.
		/// </summary>
		public override void OnLogResult(bool error, Exception ex, string message)
		{
			try
			{
				base.OnLogResult(error, ex, message);

				string evt = message ?? "";
				if (string.IsNullOrEmpty(evt) && ex != null)
				{
					Exception curEx = ex;
					while (curEx != null)
					{
						evt += curEx.Message;
						curEx = curEx.InnerException;
						if (curEx != null)
						{
							evt += ", ";
						}
					}
				}
				if (string.IsNullOrEmpty(evt) && !error && currentState.LastProcessed != null)
				{
					foreach (var p in currentState.LastProcessed)
					{
						if (!string.IsNullOrEmpty(evt))
						{
							evt += ", ";
						}
						evt += new FileInfo(p.Name).Name;
					}
				}

				if(error)
				{
					DateTime lastLoggedTime;
					if (loggedMessages.TryGetValue(evt, out lastLoggedTime))
					{
						if ((DateTime.Now - lastLoggedTime).TotalMilliseconds < EVENT_CUT_TIMEOUT)
						{
							LOG.Debug("Skeep send event to RMS: " + evt);
							return;
						}

						// Only an old entry is refreshed, so the 30-minute window counts from the
						// last send, not from the last attempt.
						loggedMessages[evt] = DateTime.Now;
					}
					else
					{
						loggedMessages.Add(evt, DateTime.Now);
					}
				}

				RmsHelper.ConnectToRms(Settings.RmsConnection);
				Brarovo.Data.ServiceClientFactory.EventsService.CreateExportedToKUTZUPEvent(!error, evt).CallSync();
				if (error)
				{
					NotificationHelper.SendClientNotification(ProblemSeverity.ERROR, message, ex);
				}
			}
			catch (Exception ex2)
			{
				LOG.Error("Fail to log message on RMS", ex2);
			}
		}

		/// <summary>
		/// Гененрерует ревизию для выгрузки с определенной даты.
		/// </summary>
		/// <param name="date">Дата, с которой начинать выгружать данные.</param>
		/// <returns>Сгенерированный ревизия для выгрузки с конкретной даты.</returns>
		protected abstract int GetRevisionByDate(DateTime date);
	}
}
