/*
 * Applies the shared receiving logic to sales: the sales export file name, the sender's local
 * state type, and the sales upload worker it pairs with.
 */
using Brarovo.Framework.Common;
using System;


namespace Brarovo.Integration.Publisher
{
	public sealed class _1CFromRmsDownloaderDataProcessorSales : _1CFromRmsDownloaderDataProcessorBase
	{
		public override string ExportFileName => "BRARATRO_CH_SL.xml";

		protected override Type DataSenderLocalStateType => typeof(RmsTo1CUploadPrepareWorkerBaseLocalState);

		public override string DisplayName => "Загрузка данных по продажам из braratroRMS в 1С КУТ/ЗУП";

		public override Type RelatedDataProcessorType => typeof(RmsTo1CUploadPrepareWorkerSales);
	}
}
