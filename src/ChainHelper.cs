/*
 * Static helpers that the publisher workers use to read departments and to call remote services.
 * Departments come from the not-deleted entities held by EntityManager.INSTANCE, and every service
 * call blocks through CallSync. GetDepartmentForOrganizationId is the shared lookup behind
 * LogSynchronization and ResetEmergencyUpload. GetDepartmentDailyMenu first runs a mapping id
 * check and only then requests today's price list. The class keeps no state apart from its logger.
 */
using System;
using System.Collections.ObjectModel;
using Brarovo.Data;
using Brarovo.StoreHouseInterface;
using Brarovo.Framework.Data;
using System.Collections.Generic;
using braratroWelveDexInterface;
using braratroWelveDexIntegration;
using Brarovo.Common.Extensions;
using Brarovo.Framework.Common;

namespace Brarovo.Integration.Publisher
{
	public static class ChainHelper
	{
		private static readonly LogWrapper logWrapper = new LogWrapper(typeof(ChainHelper));
		#region Константы
		/// <summary>
		/// Блюдо
		/// </summary>
		private const int MENU_ITEM_TYPE_DISH = 1;

		/// <summary>
		/// Модификатор
		/// </summary>
		private const int MENU_ITEM_TYPE_MODIFIER = 2;

		/// <summary>
		/// Товар
		/// </summary>
		private const int MENU_ITEM_TYPE_GOODS = 3;

		/// <summary>
		/// Полуфабрикат
		/// </summary>
		private const int MENU_ITEM_TYPE_PREPARED = 4;

		/// <summary>
		/// Услуга
		/// </summary>
		private const int MENU_ITEM_TYPE_SERVICE = 5;

		/// <summary>
		/// Группа товаров
		/// </summary>
		private const int MENU_GROUP_TYPE_PRODUCTS = 1;

		/// <summary>
		/// Группа модификаторов
		/// </summary>
		private const int MENU_GROUP_TYPE_MODIFIERS = 2;
		#endregion

		/// <summary>
		/// Получить все подразделения точек сети.
		/// </summary>
		public static ReadOnlyCollection<Department> GetAllDepartments()
		{
			// Initialize in ChainToRmsUploadPrepareWorkerBase uses this list to check the
			// configured organization IDs against existing departments.
			return Brarovo.Framework.Data.EntityManager.INSTANCE.GetAllNotDeleted<Department>();
		}

		/// <summary>
		/// Получить подразделение сети по его ID.
		/// </summary>
		public static Department GetDepartmentForOrganizationId(string organizationId)
		{
			// The comparison ignores case.
			foreach (var department in EntityManager.INSTANCE.GetAllNotDeleted<Department>())
			{
				// Returns the first match in enumeration order, so for example "abc" finds a
				// department whose ID is "ABC", and any later duplicate is never reached.
				if (string.Compare(department.DepartmentId, organizationId, true) == 0)
					return department;
			}

			// A warning is logged and null is returned, so every caller must handle a missing
			// department.
			logWrapper.Log.Warn("Not found department with ID = " + organizationId);
			return null;
		}

		/// <summary>
		/// Получить ежедневное меню подразделения.
		/// </summary>
		public static Menu GetDepartmentDailyMenu(Department department, bool autoCorrectIds)
		{
			MappingSHExport mappingSHExport = new MappingSHExport();
			try
			{
				mappingSHExport.InitExport(ShExportWarningsMode.DEFAULT);
				// A false result is only logged and the menu export still continues; an exception
				// is logged and rethrown.
				if (!mappingSHExport.TestBeforExportMenuToRms(autoCorrectIds))
					logWrapper.Log.Error("Menu Ids Not Corrected!!!!");
			}
			catch (Exception ex)
			{
				logWrapper.Log.Error("Catch exception in testing ids: " + ex.Message);
				throw;
			}
			finally
			{
				// Runs whether InitExport or the test threw or not, so the export session is
				// always ended before the price list request.
				mappingSHExport.EndExport();
			}
			// Wraps the single department as the one-element DepartmentEntity list that the export
			// service expects.
			var list = new List<DepartmentEntity>(new Department[] { department });
			// The window covers the whole of today, from today 00:00:00 to today 23:59:59.
			var rmsMenu = TransferServiceClientFactory.ExportService.ExportPriceListForDepartments(DateTime.Today,
				DateTime.Today + new TimeSpan(23, 59, 59), list, ClientInfo.ChainRms()).CallSync();
			return Adapter.Convert(rmsMenu, MenuSortMode.UNSPECIFIED);
		}

		/// <summary>
		/// Записать информацию о синхронизации в базу данных.
		/// </summary>
		public static void LogSynchronization(string departmentID, SynchroEntityStatus status, DateTime? exportDate = null, DateTime? importDate = null)
		{
			// A new Guid makes each call a separate record; an unknown ID reaches the constructor
			// as a null department.
			var synchronization = new SynchroEntity(Guid.NewGuid(), GetDepartmentForOrganizationId(departmentID), status, exportDate, importDate);
			ServiceClientFactory.SynchroEntityService.CreateSynchroEntity(new ByValue<SynchroEntity>(synchronization)).CallSync();
		}

		/// <summary>
		/// Сбросить подразделение для последующего проведения внеплановой выгрузки.
		/// </summary>
		public static void ResetEmergencyUpload(string departmentID)
		{
			var department = GetDepartmentForOrganizationId(departmentID);
			// The service is called only when the flag is set, so calling this for a department
			// without the flag does nothing.
			if (department != null && department.UnloadNow.GetValueOrFakeDefault())
				ServiceClientFactory.CorporationService.SetUnloadNow(new List<Department>() { department }, false).CallSync();
		}

		public static void ImportSales(List<ExternalCafeSession> cafeSessions)
		{
			TransferServiceClientFactory.ImportService.ImportExternalSalesData(cafeSessions, false).CallSync();
		}

		public static ICollection<TreeMenuChangeDocument> ListAllDepartmentDocumentsByDate(DateTime dateFrom, DateTime dateTo, Department department)
		{
			// One interval from dateFrom to dateTo and a set holding only this department.
			return ServiceClientFactory.DepartmentService.GetMenuChangeDocumentsByDepartmentAndDate(
				new DateInterval(dateFrom, dateTo),
				new HashSet<DepartmentEntity> { department }
				).CallSync();
		}
	}
}
