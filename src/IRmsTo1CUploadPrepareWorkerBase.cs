using System;
using System.Collections.Generic;

using Brarovo.Framework.RmsServer;

using StoreHouse;

namespace Brarovo.Integration.Publisher
{
	/// <summary>Интерфейс для обращения к методам выгрузки данных из RMS в 1С.</summary>
	public interface IRmsTo1CUploadPrepareWorkerBase
	{
		/// <summary>Получает все кафесессии.</summary>
		/// <returns>Список сессий.</returns>
		List<CafeSessionExt> GetAllSessions();

		/// <summary>Выполняет экспорт данных.</summary>
		/// <param name="sessions">Список кафесессий.</param>
		/// <param name="exportSales">Если <see langword="true "/>запускает дополнительный запрос, чтобы получить продажи.</param>
		/// <param name="data">Словарь массивов байтов файлов.</param>
		/// <param name="uploadToRemoteResource">Выполняет загрузку на удаленный ресурс.</param>
		void DoExportDirect(List<CafeSessionExt> sessions, bool exportSales, out Dictionary<string, byte[]> data,
			bool uploadToRemoteResource);

		/// <summary>Обновляет конфигурацию экспорта.</summary>
		/// <param name="startExportFromDate">Дата, начиная с которой выгружать данные.</param>
		int UpdateExportConfig(DateTime startExportFromDate);

		/// <summary>Экспортирует продажи.</summary>
		void UploadSalesNow();

		/// <summary>Выполняет экспорт номеров меню.</summary>
		void ExportNumbers();

		/// <summary>Выполняет импорт номеров меню.</summary>
		void ImportNumbers();
	}
}
