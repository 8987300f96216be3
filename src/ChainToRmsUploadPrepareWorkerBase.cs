/*
 * Base worker that prepares one chain department's data for upload. Initialize connects and brings
 * the publisher's organization ID list in line with existing departments. GetDataForUploading
 * decides whether the current department is due, either flagged for an unscheduled upload or past
 * its daily time and not yet processed today. It then has the subclass's ExportDataInternal write
 * files into a temporary folder, collects and packs them, and saves the local state after every
 * attempt. OnAcceptResponse and OnOperationCompleteSuccesfull record the synchronization outcomes
 * and clear the unscheduled flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Brarovo.Common;
using Brarovo.Common.Extensions;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;
using Brarovo.UI;

namespace Brarovo.Integration.Publisher
{
	[Serializable]
	public class ChainToRmsUploadPrepareWorkerLocalState : _1CToRmsUploadPrepareWorkerLocalState
	{
		/// <summary>
		/// A new state holds DateTime.MinValue here, so its Date is always earlier than today and
		/// the schedule test treats the department as not yet processed.
		/// </summary>
		[XmlIgnore]
		private DateTime lastProcessedTime;
		/// <summary>
		/// Set to true at the start of every GetDataForUploading call and cleared only once
		/// ExportDataInternal returns; OnOperationCompleteSuccesfull logs a synchronization only
		/// when this is false.
		/// </summary>
		[XmlIgnore]
		private bool skipped;

		/// <summary>
		/// Время последней обработки.
		/// </summary>
		public DateTime LastProcessedTime
		{
			get { return lastProcessedTime; }
			set { lastProcessedTime = value; }
		}

		/// <summary>
		/// Был ли пропуск подразделения.
		/// </summary>
		public bool IsSkipped
		{
			get { return skipped; }
			set { skipped = value; }
		}
	}

	public abstract class ChainToRmsUploadPrepareWorkerBase : UploadPrepareWorker
	{
		public RmsTo1CUploadPrepareWorkerSettings Settings { get; private set; }

		public override IXmlStored CreateSettings()
		{
			return new RmsTo1CUploadPrepareWorkerSettings();
		}

		public override void Initialize(IXmlStored settingsObj)
		{
			VisualConfiguration.INSTANCE.BackVisualizationMode = BackVisualizationMode.TRANSPARENT;
			// Settings stays null if settingsObj is not an RmsTo1CUploadPrepareWorkerSettings, and
			// Settings.RmsConnection is read right after.
			Settings = settingsObj as RmsTo1CUploadPrepareWorkerSettings;
			RmsHelper.ConnectToRms(Settings.RmsConnection);
			UpdateManager.INSTANCE.BeginListen();

			// An empty list is filled with every existing department ID, and a non-empty list is
			// pruned to exact, case-sensitive matches. For example, {"A","X"} with departments A
			// and B becomes {"A"}, while an empty list becomes {"A","B"}.
			var organizationIDList = ParentWorker.ParentPublisher.OrganizationIDs;
			if (organizationIDList != null)
			{
				var isEmpty = organizationIDList.Count == 0;
				var existOrgIds = new List<string>();
				foreach (var item in ChainHelper.GetAllDepartments())
					existOrgIds.Add(item.DepartmentId);
				if (isEmpty)
				{
					foreach (var orgId in existOrgIds)
						organizationIDList.Add(orgId);
				}
				else
				{
					// Iterates backwards so that RemoveAt never shifts an index that has not been
					// visited yet.
					for (int i = organizationIDList.Count - 1; i >= 0; i--)
						if (!existOrgIds.Contains(organizationIDList[i]))
							organizationIDList.RemoveAt(i);
				}
			}
		}

		public override void CleanUp()
		{
			base.CleanUp();
			RmsHelper.DisconnectFromRms();
		}

		public override string GetLastDataDescription()
		{
			return GetDataDescription(ParentUploader.ParentPublisher.GetLocalState<ChainToRmsUploadPrepareWorkerLocalState>());
		}

		public override string GetDataDescription(object state)
		{
			// state must be a _1CToRmsUploadPrepareWorkerLocalState or a type derived from it,
			// otherwise the cast throws.
			return RmsHelper.GetDataDescription((_1CToRmsUploadPrepareWorkerLocalState)state);
		}

		public override void WriteCryptoContainerMetadata(XmlWriter writer)
		{
			base.WriteCryptoContainerMetadata(writer);
			_1CToRmsUploadPrepareWorkerLocalState localState = ParentUploader.ParentPublisher.GetLocalState<ChainToRmsUploadPrepareWorkerLocalState>();
			ObjectStateSaver.SaveObjectState(writer, localState);
		}

		public override byte[] GetDataForUploading()
		{
			byte[] result = null;
			var state = ParentUploader.ParentPublisher.GetLocalState<ChainToRmsUploadPrepareWorkerLocalState>();
			// Assumes nothing is exported: if the department is missing or not due, the saved
			// state shows as skipped with no files.
			state.LastProcessed = null;
			state.IsSkipped = true;

			// tempDir stays empty unless an export starts, and the finally block still passes it
			// to DeleteTempFolder.
			var tempDir = string.Empty;

			try
			{
				var department = ChainHelper.GetDepartmentForOrganizationId(this.ParentUploader.ParentPublisher.CurrentOrganizationID);
				if (department != null)
				{
					// The scheduled time is today's midnight plus the time of day of UnloadTime,
					// so 03:30 gives today at 03:30. A department last processed yesterday is due
					// at 04:00 today; after the run LastProcessedTime is today, which blocks a
					// second scheduled run the same day.
					var unloadScheduledTime = DateTime.Today.
						AddMilliseconds(department.UnloadTime.GetValueOrFakeDefault().
							TimeOfDay.TotalMilliseconds);

                    //если подразделение отмечено на внеплановую выгрузку или наступило время выгрузки по расписанию
                    if (department.UnloadNow.GetValueOrFakeDefault() ||
                        (state.LastProcessedTime.Date < DateTime.Today && DateTime.Now >= unloadScheduledTime))
                    {
						// A unique subfolder of the publisher's temp folder, named from a random
						// file name with its extension removed.
						tempDir = Path.Combine(ParentUploader.ParentPublisher.LocalTempFolderAbsolutePath,
							Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));

						RmsHelper.CreateTempFolder(tempDir);
						ExportDataInternal(department, state, tempDir);
						// Cleared as soon as the subclass export returns without throwing, before
						// any files are collected.
						state.IsSkipped = false;

						LOG.Debug("Get files list from " + tempDir);
						state.LastProcessed = RmsHelper.GetFiles(RmsHelper._1CToRmsFilesMasks,
							ParentUploader.ParentPublisher.CurrentOrganizationID, tempDir);
						LOG.DebugFormat("Found {0} files to upload", state.LastProcessed.Count);
						// Set even when no files were found, so an empty scheduled run still
						// counts as today's run.
						state.LastProcessedTime = DateTime.Now;

						// result stays null when the folder holds no matching files.
						if (state.LastProcessed.Count > 0)
							result = RmsHelper.DecryptContainersAndZip(state.LastProcessed,
								ParentUploader.ParentPublisher.Crypter, tempDir);
					}
				}
			}
			catch (Exception exportEx)
			{
				// Any error is logged and recorded as a failed synchronisation and not rethrown, so
				// the method then returns null.
				LOG.Error("Failed to export data.", exportEx);
				// An exception thrown before LastProcessedTime is updated leaves that value
				// unchanged, so a scheduled department is still due on the next call. A failure to
				// record the error is itself only logged.
				try
				{
					//сохраняем информацию об ошибке в базе данных
					ChainHelper.LogSynchronization(ParentUploader.ParentPublisher.CurrentOrganizationID, SynchroEntityStatus.FAILED,
						DateTime.Now);
				}
				catch (Exception ex)
				{
					LOG.Error("Failed to save error information in database.", ex);
				}
			}
			finally
			{
				RmsHelper.DeleteTempFolder(tempDir);

				// The state is written to its file after every attempt, whether it succeeded, was
				// skipped or failed.
				if (state != null)
					ObjectStateSaver.SaveObjectState(ParentUploader.ParentPublisher.GetLocalStateFilePath(typeof(ChainToRmsUploadPrepareWorkerLocalState)), state);
			}

			return result;
		}

		/// <summary>
		/// Обработка ответа. Ответ, пришедший на экспортированные данные будет передан задаче.
		/// </summary>
		public override bool OnAcceptResponse(PublisherResponse response)
		{
			base.OnAcceptResponse(response);

			// Works from the organization in the response rather than from CurrentOrganizationID.
			var orgId = response.OrgID;
			var department = ChainHelper.GetDepartmentForOrganizationId(orgId);
			if (department != null)
			{
				// The unscheduled flag is cleared on any response for a known department, whether
				// it reports success or an error.
				ChainHelper.ResetEmergencyUpload(orgId);
                // Defaults to now; RKEEPER and IIKORMS departments take the date from their own
                // response tag type instead.
                DateTime processingDate = DateTime.Now;
				if (CashSystem.RKEEPER == department.CashSystem)
				{
					processingDate = response.GetTag<RKeeperFromChainDataProcessingItem>().LastTryingDate;
				}
				else if (CashSystem.IIKORMS == department.CashSystem)
				{
					processingDate = response.GetTag<RMSFrom1CDataProcessingItem>().ProcessingDate;
				}

				// Only SUCCESS and ERROR are mapped, so any other response type stays NODATA and
				// is warned about instead of logged.
				SynchroEntityStatus statusSynch = SynchroEntityStatus.NODATA;
				switch (response.ResponseType)
				{
					case ResponseType.SUCCESS:
						statusSynch = SynchroEntityStatus.SUCCESS; break;
					case ResponseType.ERROR:
						statusSynch = SynchroEntityStatus.FAILED; break;
				}

				// processingDate is recorded as the import date, and the export date is left null.
				if (statusSynch != SynchroEntityStatus.NODATA)
					ChainHelper.LogSynchronization(orgId, statusSynch, null, processingDate);
				else
					LOG.Warn("Invalid response type detected.");
			}

			return true;
		}

		public override void OnOperationCompleteSuccesfull()
		{
			try
			{
				// Any exception in this block is only logged, so completion never throws from
				// here.
				ChainHelper.ResetEmergencyUpload(ParentUploader.ParentPublisher.CurrentOrganizationID);

				var state = ParentUploader.ParentPublisher.GetLocalState<ChainToRmsUploadPrepareWorkerLocalState>();
				// Skipped attempts are not recorded. Otherwise the status is SUCCESS when files
				// were sent and NODATA when none were, with LastProcessedTime as the export date.
				if (!state.IsSkipped)
					ChainHelper.LogSynchronization(ParentUploader.ParentPublisher.CurrentOrganizationID,
						state.LastProcessed.Count > 0 ? SynchroEntityStatus.SUCCESS : SynchroEntityStatus.NODATA,
						state.LastProcessedTime);
			}
			catch (Exception ex)
			{
				LOG.Error("Failed to log synchronization information in database.", ex);
			}
		}

		/// <summary>
		/// Экспорт данных за выбранные дату и подразделение.
		/// </summary>
		/// <param name="department">Подразделение.</param>
		/// <param name="state">Состояние локальных данных задачи.</param>
		/// <param name="tempDir">Путь к временному каталогу.</param>
		protected abstract void ExportDataInternal(Department department, ChainToRmsUploadPrepareWorkerLocalState state, string tempDir);
	}
}
