using Brarovo.Framework.Common;
using Brarovo.StoreHouseInterface;

namespace Brarovo.Integration.Publisher
{
	public abstract partial class RmsTo1CUploadPrepareWorkerBase
	{
		/// <summary>
		/// The server's menu numbers go into the StoreHouse mapping.
		/// </summary>
		public void ExportNumbers()
		{
			LOG.Info("ExportNumbers");
			RmsHelper.ConnectToRms(Settings.RmsConnection);

			MappingSHExport mappingSHExport = new MappingSHExport();
			try
			{
				mappingSHExport.InitExport(ShExportWarningsMode.DEFAULT);
				mappingSHExport.ExportNumbersFromRms();
			}
			finally
			{
				mappingSHExport.EndExport();
			}
		}

		/// <summary>
		/// The StoreHouse mapping's numbers go into the server's menu items, which must then be
		/// unique (repeated ones are renumbered when AutoCorrectIds is set).
		/// </summary>
		public void ImportNumbers()
		{
			LOG.Info("ImportNumbers");
			RmsHelper.ConnectToRms(Settings.RmsConnection);

			MappingSHExport mappingSHExport = new MappingSHExport();
			try
			{
				mappingSHExport.InitExport(ShExportWarningsMode.DEFAULT);
				mappingSHExport.ImportNumbersToRms();
				if (!mappingSHExport.TestBeforExportMenuToRms(Settings.AutoCorrectIds))
					throw new BrarovoException("Menu numbers are not unique");
			}
			finally
			{
				mappingSHExport.EndExport();
			}
		}
	}
}
