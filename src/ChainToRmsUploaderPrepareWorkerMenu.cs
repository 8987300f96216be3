/*
 * Menu worker for chain departments that exports a department's daily menu through an iLoader into
 * the temporary folder given by the base worker. Without an unscheduled-upload flag it exports
 * only when menu change documents show a change since the last processing.
 * RelatedDataProcessorType picks the processor from the department's cash system.
 */
using System;
using System.Collections.Generic;

using Brarovo.Common.Extensions;
using Brarovo.Data;

namespace Brarovo.Integration.Publisher
{
	public sealed class ChainToRmsUploaderPrepareWorkerMenu : ChainToRmsUploadPrepareWorkerBase
	{
		protected override void ExportDataInternal(Department department, ChainToRmsUploadPrepareWorkerLocalState state, string tempDir)
		{
			// If this returns early, tempDir stays empty and the base worker finds no files to
			// send. The first query covers lastProcessedTime to now. If it finds nothing, older
			// documents are checked for a later DateModified; for example, a document dated 09:00
			// and modified at 10:15 counts as new against 10:00.
			if (!department.UnloadNow.GetValueOrFakeDefault())
			{
				var lastProcessedTime = state.LastProcessedTime;
				ICollection<TreeMenuChangeDocument> menuChangeDocuments = ChainHelper.ListAllDepartmentDocumentsByDate(lastProcessedTime, DateTime.Now, department);
				if (menuChangeDocuments.Count == 0)
				{
					menuChangeDocuments = ChainHelper.ListAllDepartmentDocumentsByDate(new DateTime(), lastProcessedTime, department);
					var hasNewData = false;
					foreach (var item in menuChangeDocuments)
					{
						if (item.NullableDateModified.HasValue && item.DateModified > lastProcessedTime)
						{
							hasNewData = true;
							break;
						}
					}
					if (!hasNewData)
						return;
				}
			}

			braratroWelveDexInterface.iLoader menuLoader = new braratroWelveDexInterface.iLoader();
			menuLoader.XmlSavePath = tempDir;

			// The UnloadNow flag is passed through to SaveFile as well.
			menuLoader.SaveFile(DateTime.Today, department.DepartmentId, ChainHelper.GetDepartmentDailyMenu(department,this.Settings.AutoCorrectIds), department.UnloadNow.GetValueOrFakeDefault());
		}

		public override string DisplayName
		{
			get { return "Выгрузка меню из braratroChain в braratroRMS"; }
		}

		public override Type RelatedDataProcessorType
		{
			get
			{
				// This is the default processor; only a known RKEEPER department switches to the
				// other one.
				Type type = typeof(RmsFrom1CDownloaderDataProcessorMenu);
				Department department = ChainHelper.GetDepartmentForOrganizationId(this.ParentUploader.ParentPublisher.CurrentOrganizationID);
				if (department != null && department.CashSystem == CashSystem.RKEEPER)
					type = typeof(RKeeperFromChainDownloaderDataProcessorMenu);
				return type;
			}
		}

		public override string ExportFileName
		{
			get
			{
				return BriroZaConstants._1C_TO_RMS_MENU_FILE_NAME;
			}
		}
	}
}
