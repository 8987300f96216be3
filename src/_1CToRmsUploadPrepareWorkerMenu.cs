/*
 * Menu worker whose files are picked from ExportFolder with RmsHelper.MenuMasks and handed to
 * RmsFrom1CDownloaderDataProcessorMenu; the rest of the flow comes from the base worker.
 */
using braratroWelveDexInterface;
using System;

namespace Brarovo.Integration.Publisher
{
	public sealed class _1CToRmsUploadPrepareWorkerMenu : _1CToRmsUploadPrepareWorkerBase
	{
		public override string ExportFileName
		{
			get
			{
				return BriroZaConstants._1C_TO_RMS_MENU_FILE_NAME;
			}
		}

		protected override string[] Get1CToRmsFilesMasks()
		{
			return RmsHelper.MenuMasks;
		}

		public override string DisplayName
		{
			get { return "Выгрузка меню из 1С КУТ/ЗУП в braratroRMS"; }
		}

		public override Type RelatedDataProcessorType { get { return typeof(RmsFrom1CDownloaderDataProcessorMenu); } }
	}
}
