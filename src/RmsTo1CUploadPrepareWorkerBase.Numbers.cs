using System;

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
			WithMapping(mappingSHExport => mappingSHExport.ExportNumbersFromRms());
		}

		/// <summary>
		/// The StoreHouse mapping's numbers go into the server's menu items, which must then be
		/// unique (repeated ones are renumbered when AutoCorrectIds is set).
		/// </summary>
		public void ImportNumbers()
		{
			LOG.Info("ImportNumbers");
			WithMapping(mappingSHExport =>
			{
				mappingSHExport.ImportNumbersToRms();
				if (!mappingSHExport.TestBeforExportMenuToRms(Settings.AutoCorrectIds))
					throw new BrarovoException("Menu numbers are not unique");
			});
		}

		/// <summary>
		/// Connects, then opens the mapping for the work and ends it even when the work throws.
		/// </summary>
		private void WithMapping(Action<MappingSHExport> work)
		{
			RmsHelper.ConnectToRms(Settings.RmsConnection);

			MappingSHExport mappingSHExport = new MappingSHExport();
			try
			{
				mappingSHExport.InitExport(ShExportWarningsMode.DEFAULT);
				work(mappingSHExport);
			}
			finally
			{
				mappingSHExport.EndExport();
			}
		}
	}
}
