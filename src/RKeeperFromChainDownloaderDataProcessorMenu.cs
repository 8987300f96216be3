/*
 * Menu variant of the chain downloader processor: selects files by the menu masks, uses the
 * 1C-to-RMS menu file name for export and points to _1CToRmsUploadPrepareWorkerMenu as its related
 * processor.
 */
using braratroWelveDexIntegration;

namespace Brarovo.Integration.Publisher
{
	public sealed class RKeeperFromChainDownloaderDataProcessorMenu : RKeeperFromChainDownloaderDataProcessorBase
	{
		#region RKeeperFromChainDownloaderDataProcessorBase Members

		public override string DisplayName
		{
			get { return "Загрузка меню из 1С КУТ/ЗУП в UCS RKeeper"; }
		}

		protected override string[] GetFilesMasks()
		{
			return RmsHelper.MenuMasks;
		}

		public override string ExportFileName
		{
			get
			{
				return BriroZaConstants._1C_TO_RMS_MENU_FILE_NAME;
			}
		}

		public override System.Type RelatedDataProcessorType
		{
			get
			{
				return typeof(_1CToRmsUploadPrepareWorkerMenu);
			}
		}

		#endregion
	}
}
