/*
 * Applies the shared receiving logic to time sheets: the time-sheet export file name, the sender's
 * local state type, and the time-sheet upload worker it pairs with.
 */
using Brarovo.Framework.Common;
using System;


namespace Brarovo.Integration.Publisher
{
	public sealed class _1CFromRmsDownloaderDataProcessorTimeSheet : _1CFromRmsDownloaderDataProcessorBase
	{
		public override string ExportFileName => "BRARATRO_CH_TS.xml";

		protected override Type DataSenderLocalStateType => typeof(RmsTo1CUploadPrepareWorkerBaseLocalState);

		public override string DisplayName => "Загрузка данных по явкам из braratroRMS в 1С КУТ/ЗУП";

		public override Type RelatedDataProcessorType => typeof(RmsTo1CUploadPrepareWorkerTimeSheet);
	}
}
