using System.Xml.Serialization;
using Brarovo.Common;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;
using Brarovo.Integration.Publisher;
using braratroWelveDexInterface;
using braratroWelveDexIntegration;

namespace Brarovo.Integration.Publisher
{
	/// <summary>
	/// Local state of the sales and attendance export jobs; it extends the file list of the base
	/// state with revision and upload counters that persist between runs.
	/// </summary>
	public sealed class RmsTo1CUploadPrepareWorkerBaseLocalState : _1CToRmsUploadPrepareWorkerLocalState
	{
		/// <summary>
		/// Номер последней ревизии для версии сессий
		/// </summary>
		public int? LastProcessedRevision { get; set; }

		/// <summary>
		/// Номер последней ревизии, которую подтвердил ПК в качестве принятой
		/// </summary>
		public int? LastAcceptedByPeerRevision { get; set; }

		/// <summary>
		/// номер выгружаемого файла для расходной накладной
		/// </summary>
		public int? UploadNumber { get; set; }

		/// <summary>
		/// номер выгружаемого файла для реализации
		/// </summary>
		public int? UploadSalesNumber { get; set; }
	}
}
