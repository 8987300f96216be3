/*
 * Sales worker that fetches the sessions exported after the last processed revision. When there
 * are any, it advances the local state's revision and upload number and writes them through
 * ExportToTempFolder with a callback. The callback logs the history and exports the sessions
 * sorted by date. When there are no sessions, it returns false and leaves the state unchanged.
 */
using System;
using System.Linq;
using Brarovo.Data;
using Brarovo.Common;
using Brarovo.Common.Extensions;
using Brarovo.Framework.Common;
using Brarovo.Framework.Data;
using Brarovo.Framework.Xml;
using Brarovo.UI;
using braratroWelveDexIntegration;

namespace Brarovo.Integration.Publisher
{
	/// <summary>
	/// Задача подготовки к выгрузке данных сводной продаж в 1С КУТ/ЗУП.
	/// </summary>
	public sealed class RmsTo1CUploadPrepareWorkerSales : RmsTo1CUploadPrepareWorkerBase
	{
		public override string DisplayName
		{
			get { return "Выгрузка данных по продажам из braratroRMS в 1С КУТ/ЗУП"; }
		}

		public override Type RelatedDataProcessorType { get { return typeof(_1CFromRmsDownloaderDataProcessorSales); } }

		public override string ExportFileName { get { return "BRARATRO_CH_SL.xml"; } }

		/// <summary>
		/// Возвращает номер ревизии по дате.
		/// </summary>
		protected override int GetRevisionByDate(DateTime date)
		{
			// Asks the export service, blocking, for the revision that matches the date.
			return TransferServiceClientFactory.ExportService.GetRevisionByDate(date).CallSync();
		}

		/// <summary>
		/// Проверяет наличие данных к выгрузке накладных 
		/// </summary>
		protected override Boolean CheckForExport(String tempFolder)
		{
			int lastProcessedRevision;
			base.CheckForExport(tempFolder);
			
			// Returns the revision to export from and puts the previously processed revision in
			// lastProcessedRevision, under the key "sales".
			var lastRevision = BeforeExport("sales", out lastProcessedRevision);
			var salesData = TransferServiceClientFactory.ExportService.ExportSessionsByRevision(lastRevision, true, ClientInfo.WelveDex(), CurrentState.UploadSalesNumber).CallSync();

			// Uses the response's revision and falls back to lastRevision when no data came back.
			var salesCurrentRevision = salesData != null ?
				salesData.Revision.GetValueOrFakeDefault() : lastRevision;

			var extSessions = salesData != null ? salesData.Sessions : null;

			if (extSessions == null || extSessions.Count == 0)
			{
				return false; //нет файлов для выгрузки
			}

			LOG.Info("Have sales, Sessions: " + extSessions.Count);
			// The state is updated before ExportToTempFolder runs the callback.
			CurrentState.LastProcessedRevision = salesCurrentRevision;
			// The highest session number becomes the next request's UploadSalesNumber; for
			// example, sessions numbered 4, 7 and 5 give 7.
			CurrentState.UploadSalesNumber = extSessions.Max(i => i.ExportSessionNumber.GetValueOrFakeDefault());

			return ExportToTempFolder(tempFolder, salesCurrentRevision, loader =>
			{
				// Records the range from the previous revision to the new one in the history.
				RmsTo1CHistory.LogSales(extSessions, lastProcessedRevision, salesCurrentRevision);
				braratroWelveDexIntegration.braratroWelveDexIntegration.
					ExportOperationalDayWithOneSession(loader,
						salesData.Sessions, SaleSortMode.DATE);
			});
		}

	}
}
