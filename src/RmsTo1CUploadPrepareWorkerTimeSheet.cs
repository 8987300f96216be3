/*
 * Attendance worker that asks for employee attendances after the last revision and returns false
 * when there is nothing to send. Otherwise it makes sure an upload number exists, stores the new
 * revision in the local state and writes the attendances through ExportToTempFolder. The callback
 * logs the revision range and exports the time sheet with the upload number.
 */
using System;
using System.Linq;
using Brarovo.Common;
using Brarovo.Data;
using Brarovo.Framework.Data;
using Brarovo.Framework.Xml;
using braratroWelveDexInterface;
using braratroWelveDexIntegration;

namespace Brarovo.Integration.Publisher
{
	/// <summary>
	/// Задача подготовки к выгрузке данных посещаемости в 1С КУТ/ЗУП.
	/// </summary>
	public sealed class RmsTo1CUploadPrepareWorkerTimeSheet : RmsTo1CUploadPrepareWorkerBase
	{
		public override string DisplayName
		{
			get { return "Выгрузка данных по явкам из braratroRMS в 1С КУТ/ЗУП"; }
		}

		public override Type RelatedDataProcessorType { get { return typeof(_1CFromRmsDownloaderDataProcessorTimeSheet); } }

		public override string ExportFileName { get { return "BRARATRO_CH_TS.xml"; } }

		/// <summary>
		/// Возвращает номер ревизии по дате.
		/// </summary>
		protected override int GetRevisionByDate(DateTime date)
		{
			// Uses the minimum attendance revision for the date instead of the general revision
			// lookup.
			return TransferServiceClientFactory.ExportService.GetMinRevisionByDateForAttendances(date).CallSync();
		}

		/// <summary>
		/// Проверяет наличие данных к выгрузке накладных 
		/// </summary>
		protected override bool CheckForExport(String tempFolder)
		{
			int processedRevision;
			base.CheckForExport(tempFolder);
			var lastRevision = BeforeExport("timeSheet", out processedRevision);
			var timesheetPair = TransferServiceClientFactory.ExportService.ExportEmployeeAttendancesByRevision(lastRevision, ClientInfo.WelveDex()).CallSync();
			// First holds the revision and Second the time sheet; a null pair leaves both null.
			int? timeSheetDataRevision = timesheetPair == null ? (int?)null : timesheetPair.First;
			var externalTimeSheet = timesheetPair == null ? null : timesheetPair.Second;

			// Returns false when the revision or time sheet is missing or lists no employees, and
			// the state stays unchanged.
			if (!timeSheetDataRevision.HasValue || externalTimeSheet == null || externalTimeSheet.Employees.Count == 0)
			{
				return false; //нет файлов для выгрузки
			}

			// Starts at 1 the first time; this method never increments it.
			if (!CurrentState.UploadNumber.HasValue)
				CurrentState.UploadNumber = 1;

			LOG.Info("Have TimeSheet:" + externalTimeSheet.Employees.Count);

			// The new revision is stored before the export callback runs.
			CurrentState.LastProcessedRevision = timeSheetDataRevision;
			return ExportToTempFolder(tempFolder, timeSheetDataRevision.Value, loader =>
			{
				RmsTo1CHistory.LogTimeSheet(processedRevision, timeSheetDataRevision.Value, CurrentState.UploadNumber.Value);
				braratroWelveDexIntegration.braratroWelveDexIntegration.
					ExportTimeSheetToCUT(loader, externalTimeSheet, CurrentState.UploadNumber.Value);
			});
		}
	}
}
