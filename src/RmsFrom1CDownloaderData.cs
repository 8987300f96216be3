/*
 * Settings classes load and save their values under named XML nodes, and an abstract downloader
 * processor, with a menu and a staff subclass, imports files received from 1C into braratroRMS.
 * Received data is unzipped into a temporary folder by ProcessData, then
 * ProcessCryptoContainerMetaData reads the sender's per-file modification times, encrypts the
 * files into the local folder and runs the import pass. Each import pass filters local files by
 * age, date, last processed day and open sessions, then imports menu or staff files. Imported or
 * rejected files are moved into the processed archive, incentive and announcement files are
 * imported, and the last processed day is saved as local state. The same import pass also runs on
 * organization initialization, on locally downloaded data and on every operational day state
 * change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

using log4net;

using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto.PropertyGrid;
using Brarovo.Framework.Xml;

using braratroWelveDexIntegration;
using braratroWelveDexInterface;

namespace Brarovo.Integration.Publisher
{
	/// <summary>
	/// Параметры к классу RmsFrom1CDownloaderDataProcessorBase.
	/// </summary>
	[Serializable]
	[DebuggerStepThrough]
	public sealed class RmsFrom1CDownloaderDataProcessorSettings : IXmlStored
	{
		#region Properties

		/// <summary>
		/// Параметры подключения к braratroRMS.
		/// </summary>
		[DisplayName("Сервер braratroRMS/braratroChain"),
		Description("Параметры подключения к серверу braratroRMS/braratroChain"),
		TypeConverter(typeof(ChildObjectConverter))]
		public RemoteResourceSettings RmsConnection { get; private set; }

		#endregion

		#region IXmlStored Members

		void IXmlStored.Load(XmlNode parentSettingsNode)
		{
			// Reads the processor's own node under the parent; the connection settings sit in a
			// nested "braratroRMSConnection" node, matching what Save writes.
			var main = parentSettingsNode.SelectSingleNode(AlvoVelSettingsXmlConstants.RMS_FROM_1C_DOWNLOADER_DATA_PROCESSOR_ROOT_NODE);
			RmsConnection = new RemoteResourceSettings();
			RmsConnection.Load(main.SelectSingleNode("braratroRMSConnection"));
		}

		void IXmlStored.Save(XmlNode settingsNode)
		{
			// SetNode is reused to get the processor node, and the connection is saved one level
			// below it so Load finds it in the same place.
			var main = settingsNode.SetNode(AlvoVelSettingsXmlConstants.RMS_FROM_1C_DOWNLOADER_DATA_PROCESSOR_ROOT_NODE);
			main = main.SetNode("braratroRMSConnection");
			RmsConnection.Save(main);
		}

		#endregion
	}

	/// <summary>
	/// Параметры к классу _1CFromRmsDownloaderDataProcessorBase.
	/// </summary>
	[Serializable]
	[DebuggerStepThrough]
	public sealed class _1CFromRmsDownloaderDataProcessorSettings : IXmlStored
	{
		#region Properties

		/// <summary>
		/// Шифровать ли выходные файлы.
		/// </summary>
		[DisplayName("Шифровать файлы"),
		Description("Шифровать файлы при публикации")]
		public bool CryptOnPublish { get; set; }

		#endregion

		#region IXmlStored Members

		public void Load(XmlNode parentSettingsNode)
		{
			var main = parentSettingsNode.SelectSingleNode(AlvoVelSettingsXmlConstants._1C_FROM_RMS_DOWNLOADER_DATA_PROCESSOR_SETTINGS_NODE);
			// A missing attribute defaults to true, so files are encrypted unless the setting
			// explicitly turns it off.
			CryptOnPublish = main.GetAttrValue(AlvoVelSettingsXmlConstants.CRYPT_ON_PUBLISH, true);
		}

		public void Save(XmlNode settingsNode)
		{
			settingsNode.SetNode(AlvoVelSettingsXmlConstants._1C_FROM_RMS_DOWNLOADER_DATA_PROCESSOR_SETTINGS_NODE).SetAttribute(AlvoVelSettingsXmlConstants.CRYPT_ON_PUBLISH, CryptOnPublish.ToString());
		}

		#endregion
	}

	/// <summary>
	/// Параметры к классу RmsTo1CUploadPrepareWorkerSettings.
	/// </summary>
	[Serializable]
	public sealed class RmsTo1CUploadPrepareWorkerSettings : IXmlStored
	{
		#region Properties

		/// <summary>
		/// Параметры подключения к braratroRMS.
		/// </summary>
		[DisplayName("Сервер braratroRMS/braratroChain"),
		Description("Параметры подключения к серверу braratroRMS/braratroChain"),
		TypeConverter(typeof(ChildObjectConverter))]
		public RemoteResourceSettings RmsConnection { get; private set; }

		/// <summary>
		/// Автоматически исправлять ошибки.
		/// </summary>
		[DisplayName("Автоматически исправлять ошибки"),
		Description("Автоматически исправлять ошибки дублирования идентификаторов")]
		public bool AutoCorrectIds { get; private set; }

		#endregion

		#region IXmlStored Members

		void IXmlStored.Load(XmlNode parentSettingsNode)
		{
			var main = parentSettingsNode.SelectSingleNode(AlvoVelSettingsXmlConstants.RMS_TO_1C_UPLOAD_PREPARE_WORKER_SETTINGS_NODE);
			RmsConnection = new RemoteResourceSettings();
			RmsConnection.Load(main.SelectSingleNode("braratroRMSConnection"));
			// A missing attribute defaults to false, so IDs are not auto-corrected unless
			// configured.
			AutoCorrectIds = main.GetAttrValue("autoCorrectIds", false);
		}

		void IXmlStored.Save(XmlNode settingsNode)
		{
			var main = settingsNode.SetNode(AlvoVelSettingsXmlConstants.RMS_TO_1C_UPLOAD_PREPARE_WORKER_SETTINGS_NODE);
			// The attribute goes on the processor node, and only then is main replaced by the
			// nested connection node.
			main.SetAttribute("autoCorrectIds", AutoCorrectIds.ToString());
			main = main.SetNode("braratroRMSConnection");
			RmsConnection.Save(main);
		}

		#endregion
	}

	/// <summary>
	/// Параметры к классу _1CToRmsUploadPrepareWorkerSettings.
	/// </summary>
	[Serializable]
	[DebuggerStepThrough]
	public sealed class _1CToRmsUploadPrepareWorkerSettings : IXmlStored
	{
		#region Properties

		/// <summary>
		/// Полный путь к папке, куда выгружаются файлы из 1С.
		/// </summary>
		[DisplayName("Папка экспорта"),
		Description("Полный путь к папке, куда выгружаются файлы из 1С")]
		public string ExportFolder { get; set; }

		#endregion

		#region IXmlStored Members

		public void Load(XmlNode parentSettingsNode)
		{
			var main = parentSettingsNode.SelectSingleNode(AlvoVelSettingsXmlConstants._1C_TO_RMS_UPLOAD_PREPARE_WORKER_SETTINGS_NODE);
			// A missing attribute yields an empty path rather than null.
			ExportFolder = main.GetAttrValue(AlvoVelSettingsXmlConstants.EXPORT_FOLDER, string.Empty);
		}

		public void Save(XmlNode settingsNode)
		{
			settingsNode.SetNode(AlvoVelSettingsXmlConstants._1C_TO_RMS_UPLOAD_PREPARE_WORKER_SETTINGS_NODE).SetAttribute(AlvoVelSettingsXmlConstants.EXPORT_FOLDER, ExportFolder);
		}

		#endregion
	}

	/// <summary>
	/// Параметры к классу RKeeperTo1CUploadPrepareWorkerSettings.
	/// </summary>
	[Serializable]
	public sealed class RKeeperTo1CUploadPrepareWorkerSettings : IXmlStored
	{
		#region Properties

		/// <summary>
		/// Полный путь к папке, куда выгружаются промежуточные файлы из RKeeper.
		/// </summary>
		[DisplayName("Папка промежуточного экспорта"),
		Description("Полный путь к папке, куда выгружаются промежуточные файлы из RKeeper")]
		public string IntermediateExportFolder { get; set; }

		#endregion

		#region IXmlStored Members

		void IXmlStored.Load(XmlNode parentSettingsNode)
		{
			var main = parentSettingsNode.SelectSingleNode(AlvoVelSettingsXmlConstants.RKEEPER_TO_1C_UPLOAD_PREPARE_WORKER_SETTINGS_NODE);
			// A missing attribute yields an empty path rather than null.
			IntermediateExportFolder = main.GetAttrValue(AlvoVelSettingsXmlConstants.INTERMEDIATE_EXPORT_FOLDER, string.Empty);
		}

		void IXmlStored.Save(XmlNode settingsNode)
		{
			var main = settingsNode.SetNode(AlvoVelSettingsXmlConstants.RKEEPER_TO_1C_UPLOAD_PREPARE_WORKER_SETTINGS_NODE);
			main.SetAttribute(AlvoVelSettingsXmlConstants.INTERMEDIATE_EXPORT_FOLDER, IntermediateExportFolder);
		}

		#endregion
	}

	/// <summary>
	/// Параметры к классу RKeeperFromChainDownloaderDataProcessorBase.
	/// </summary>
	[Serializable]
	[DebuggerStepThrough]
	public sealed class RKeeperFromChainDownloaderDataProcessorSettings : IXmlStored
	{
		#region Properties

		/// <summary>
		/// Получатели сообщений об ошибках.
		/// </summary>
		[DisplayName("Имя компьютера"),
		Description("Сетевое имя рабочей станции, которая будет получать уведомления о сбоях"),
		TypeConverter(typeof(ChildObjectConverter))]
		public string AlertRecipients { get; private set; }

		#endregion

		#region IXmlStored Members

		public void Load(XmlNode settingsNode)
		{
			// Unlike the other settings classes, this one uses literal node and attribute names
			// instead of the shared constants.
			var main = settingsNode.SelectSingleNode("rKeeperFromChainDownloaderDataProcessorSettings");
			AlertRecipients = main.GetAttrValue("alertRecipients", string.Empty);
		}

		public void Save(XmlNode settingsNode)
		{
			var main = settingsNode.SetNode("rKeeperFromChainDownloaderDataProcessorSettings");
			main.SetAttribute("alertRecipients", AlertRecipients);
		}

		#endregion
	}

	/// <summary>
	/// Состояние обработчика RmsFrom1CDownloaderDataProcessor.
	/// </summary>
	[Serializable]
	public sealed class RmsFrom1CDownloaderDataProcessorLocalState
	{
		#region Properties

		/// <summary>
		/// Дата последней обработанной операционной дня.
		/// </summary>
		public DateTime LastOperationalDayDate { get; set; }

		#endregion

		#region Constructor

		/// <summary>
		/// Создает экземпляр класса RmsFrom1CDownloaderDataProcessorLocalState.
		/// </summary>
		public RmsFrom1CDownloaderDataProcessorLocalState()
		{
		}

		#endregion
	}

	/// <summary>
	/// Осуществляет обработку файлов, загружаемых из 1С и публикует данные в braratroRMS.
	/// </summary>
	public abstract class RmsFrom1CDownloaderDataProcessorBase : DownloaderDataProcessor
	{
		#region Properties
		
		/// <summary>
		/// Параметры обработчика.
		/// </summary>
		public RmsFrom1CDownloaderDataProcessorSettings Settings
		{
			get;
			private set;
		}

		#endregion

		#region From DataProcessor

		/// <summary>
		/// Создает и возвращает объект с настройками, сохраняемый в xml.
		/// </summary>
		/// <returns>Объект с настройками.</returns>
		public override IXmlStored CreateSettings()
		{
			return new RmsFrom1CDownloaderDataProcessorSettings();
		}

		/// <summary>
		/// Инициализация обработчика.
		/// </summary>
		/// <param name="settingsObj">Объект с настройками.</param>
		public override void Initialize(IXmlStored settingsObj)
		{
			// A settings object of another type leaves Settings null; the cache-mode lookup below
			// then falls back to the default.
			Settings = settingsObj as RmsFrom1CDownloaderDataProcessorSettings;

			// Modifiable is the default when no connection settings or no explicit cache mode is
			// given.
			EntityCacheMode cacheMode = EntityCacheMode.Modifiable;
			if (Settings != null && Settings.RmsConnection != null)
			{
				if (Settings.RmsConnection.EntityCacheMode.HasValue)
					cacheMode = Settings.RmsConnection.EntityCacheMode.Value;
			}

			// Light mode starts a light client with an empty type list and a 60 000 ms value (60
			// seconds converted to milliseconds); Modifiable starts a blind client; any other mode
			// initializes no client here.
			if (cacheMode == EntityCacheMode.Light)
				RmsHelper.InitLightClient(new List<Type>(), (int)TimeSpan.FromSeconds(60).TotalMilliseconds);
			else if (cacheMode == EntityCacheMode.Modifiable)
				RmsHelper.InitBlindClient(true);

			RmsHelper.ConnectToRms(Settings.RmsConnection);
			// The subscription makes every operational day state change trigger an import pass;
			// CleanUp removes it.
			OperationalDayManager.INSTANCE.StateChange += OnOperationalDayManagerStateChange;

			ParentDownloader.OverrideDefaultCallback = true;
		}

		public override void InitializeOrganization(string organizationID)
		{
			// An import pass runs once per organization when it is initialized, so files already
			// waiting in the local folder are picked up at start.
			CheckForImport();
		}

		/// <summary>
		/// Очистка.
		/// </summary>
		public override void CleanUp()
		{
			// Unsubscribing first stops state-change events from starting imports while the base
			// cleanup runs and the RMS connection is closed.
			OperationalDayManager.INSTANCE.StateChange -= OnOperationalDayManagerStateChange;
			base.CleanUp();
			RmsHelper.DisconnectFromRms();
		}

		#endregion

		#region Additional functions

		/// <summary>
		/// Обработчик сообщений.
		/// </summary>
		/// <param name="response">Ответ на команду.</param>
		/// <param name="item">Обрабатываемый элемент.</param>
		private void OnItemProcessed(PublisherResponse response, RMSFrom1CDataProcessingItem item)
		{
			// ProcessingAckDone is the initial type set in ImportToRms and is kept on success for
			// staff and unsupported types, so only menu successes and failures reach the
			// transmitter.
			if (response.ResponseType == ResponseType.ProcessingAckDone)
				return;

			LOG.Debug("Set custom data to response...");
			response.SetTag(item);
			// The response is forwarded only when the publisher uses a duplex connection and a
			// transmitter exists; otherwise it is only tagged.
			if (ParentWorker != null && ParentWorker.ParentPublisher != null && ParentWorker.ParentPublisher.PublisherSettings.UseDuplexConnection && ParentDownloader.ResponseTransmitter != null)
			{
				ParentDownloader.ResponseTransmitter.AddResponse(response);
			}
		}

		private void OnOperationalDayManagerStateChange()
		{
			// Entering and leaving the operation brackets the whole loop, and the finally block
			// ensures it is left even if one organization's import throws.
			ParentWorker.ParentPublisher.EnterToOperation();
			try
			{
				foreach (string organizationId in ParentDownloader.ParentPublisher.OrganizationIDs)
				{
					// CheckForImport reads the current organization from the publisher, so it must
					// be set before each call; after the loop it stays on the last organization.
					ParentDownloader.ParentPublisher.CurrentOrganizationID = organizationId;
					CheckForImport();
				}
			}
			finally
			{
				ParentWorker.ParentPublisher.LeaveOperation();
			}
		}

		/// <summary>
		/// Проверяет наличие файлов для загрузки в braratroRMS.
		/// </summary>
		/// <param name="lastProcessedDay">Последняя обработанная операционная дата.</param>
		/// <param name="filesMasks">Маска получаемых файлов.</param>
		/// <param name="processedDay">Дата обработанной операционной дня.</param>
		private bool CheckForImport(DateTime lastProcessedDay, string[] filesMasks, out DateTime? processedDay)
		{
			LOG.Info("filesMasks: " + String.Join(",", filesMasks));
			// Stays null unless at least one file ends up imported.
			processedDay = null;
			// Open session dates are fetched lazily, at most once per pass, and only if some file
			// reaches the final check.
			bool loadSessions = false;
			HashSet<DateTime> openedSessionDates = null;

			// проверяем наличие подготовленных заранее файлов
			if (!Directory.Exists(ParentDownloader.Settings.LocalDir))
				Directory.CreateDirectory(ParentDownloader.Settings.LocalDir);

			// Only files that match the subclass masks for the current organization are
			// considered.
			var files = RmsHelper.GetFiles(filesMasks, ParentDownloader.ParentPublisher.CurrentOrganizationID, ParentDownloader.Settings.LocalDir);
			var filesToImport = RmsHelper.ConvertToFileItems(files);

			// сортируем по дате файлов
			filesToImport.Sort(delegate (FileItem fileItem1, FileItem fileItem2)
												 {
													 // Ascending date order makes the last imported file
													 // the latest one, which is what processedDay takes
													 // at the end.
													 return DateTime.Compare(fileItem1.Date.Value, fileItem2.Date.Value);
												 });

			var resultFileCollectionToImport = new List<FileItem>();
			var resultFileCollectionIgnored = new List<FileItem>();

			// проверяем файлы на то, что их нужно загружать
			foreach (var file in filesToImport)
			{
				LOG.InfoFormat("Process file '{0}'..", file.FileName);
				// проверяем можно ли загружать файл.
				double? minutesFromFileCreation = null;
				// The modification time comes from the sender's metadata; a file without an entry
				// has a null age, so neither age rule below can reject it.
				if (filesLastModified.TryGetValue(file.FileName, out var fileLastModify))
				{
					LOG.DebugFormat("Дата создания файла: {0}", fileLastModify);
					TimeSpan difference = DateTime.Now - fileLastModify;
					minutesFromFileCreation = difference.TotalMinutes;
				}

				if (file.IsEmergency)
				{
					// 1440 minutes is 24 hours: an emergency file last modified 30 hours ago is
					// ignored, one modified 10 hours ago is imported regardless of its date.
					if (minutesFromFileCreation != null && minutesFromFileCreation > 1440 /*минут*/)
					{
						LOG.DebugFormat("Skeep Emergency file: old, minutesFromFileCreation = {0}", minutesFromFileCreation);
						resultFileCollectionIgnored.Add(file);

						TransferServiceClientFactory.ImportService
							.CreateEvent(GetEventName(file), message: "Игнорируем файл, создание: " + fileLastModify, sourceFileName: file.FileName)
							.CallSync();
					}
					else
					{
						LOG.InfoFormat("Import needed: is emergency file '{0}'!", file.FileName);
						resultFileCollectionToImport.Add(file);
					}
				}
				// первая проверка по дате файла
				else if (file.Date < DateTime.Now.Date && minutesFromFileCreation != null && minutesFromFileCreation > 1440 /*минут*/)
				{
					LOG.DebugFormat("Skeep file: old, minutesFromFileCreation = {0}, dateFile={1}", minutesFromFileCreation, file.Date.Value.ToString());
					resultFileCollectionIgnored.Add(file);

					TransferServiceClientFactory.ImportService
						.CreateEvent(GetEventName(file), message: "Игнорируем файл, создание: " + fileLastModify, sourceFileName: file.FileName)
						.CallSync();
				}
				else if (file.Date > DateTime.Now.Date)
					LOG.DebugFormat("Import skipped: File.Date ({0}) > current Date ({1})", file.Date, DateTime.Now.Date);
				// Отбросить, если файл с более новой датой уже был загружен
				else if (file.Date <= lastProcessedDay)
				{
					LOG.DebugFormat("Import skipped: File.Date ({0}) <= LastProcessedDay ({1})", file.Date, lastProcessedDay);
					resultFileCollectionIgnored.Add(file);

					TransferServiceClientFactory.ImportService
						.CreateEvent(GetEventName(file), message: "Игнорируем файл: обработан более новый: " + lastProcessedDay, sourceFileName: file.FileName)
						.CallSync();
				}
				else
				{
					if (!loadSessions)
					{
						loadSessions = true;
						openedSessionDates = TransferServiceClientFactory.ExportService.GetOpenedSessionDates().CallSync();
					}

					// A file blocked by an open session is neither imported nor moved, so it is
					// retried on a later pass.
					if (!IsInOpenSession(file, openedSessionDates))
					{
						LOG.InfoFormat("Import needed: all checking successful");
						resultFileCollectionToImport.Add(file);
					}
				}
			}

			// если файлы для загрузки есть
			if (resultFileCollectionToImport.Count > 0)
			{
				// The loader reads its XML from the local folder where CryptAndPublish placed the
				// encrypted files.
				var loader = new iLoader();
				// ставим глобальный ключ шифровальщика. Использовать глобального шифровальщика некорректно!
				XMLHelper.Crypter = ParentDownloader.ParentPublisher.Crypter;
				loader.XmlLoadPath = ParentDownloader.Settings.LocalDir;

				// ImportToRms returns the files whose import threw.
				var ignoreResult = ImportToRms(resultFileCollectionToImport, loader);

				resultFileCollectionIgnored.AddRange(ignoreResult);
				// Failed files are removed from the import list so they are archived as failures
				// and cannot set processedDay.
				resultFileCollectionToImport.RemoveAll(ignoreResult.Contains);

				// загруженные файлы переносим в архив
				RmsHelper.MoveFilesToProcessed(resultFileCollectionToImport, ParentDownloader.Settings.LocalDir, true);
			}

			// Ignored and failed files are archived with the false flag, separate from the
			// successful ones.
			if (resultFileCollectionIgnored.Count > 0)
				RmsHelper.MoveFilesToProcessed(resultFileCollectionIgnored, ParentDownloader.Settings.LocalDir, false);

			// Incentive and announcement files are processed on every pass, whether or not any
			// menu or staff file was imported.
			ImportIncentive();
			ImportAnnouncement();

			if (resultFileCollectionToImport.Count > 0)
				processedDay = resultFileCollectionToImport[resultFileCollectionToImport.Count - 1].Date;

			return resultFileCollectionToImport.Count > 0;
		}

		private void ImportAnnouncement()
		{
			var files = RmsHelper.GetFiles(RmsHelper.AnnouncementMasks, ParentDownloader.ParentPublisher.CurrentOrganizationID, ParentDownloader.Settings.LocalDir);

			foreach (var file in files)
			{
				try
				{
					// Each file is loaded and sent on its own, so one bad file does not stop the
					// rest.
					var announcement = iLoader.LoadFile<AnnouncementList>(file.Name);

					TransferServiceClientFactory.ImportService
						.ImportAnnouncements(ClientInfo.WelveDex(), braratroWelveDexIntegration.Adapter.Convert(announcement), announcement.ImportType)
						.CallSync();

					RmsHelper.MoveFilesToProcessed(new List<FileItem> { FileItem.CreateFromFilePath(file.Name, 0) }, ParentDownloader.Settings.LocalDir, true);
				}
				catch (BrarovoServiceConnectionException connEx)
				{
					LOG.Error("ImportAnnouncement BrarovoServiceConnectionException", connEx);
				}
				catch (Exception ex)
				{
					LOG.ErrorFormat("Failed ImportAnnouncement {0}, er {1}", file, ex);
					// Any other failure archives the file with the false flag so it is not
					// retried.
					RmsHelper.MoveFilesToProcessed(new List<FileItem> { FileItem.CreateFromFilePath(file.Name, 0) }, ParentDownloader.Settings.LocalDir, false);
				}
			}
		}

		private void ImportIncentive()
		{
			var files = RmsHelper.GetFiles(RmsHelper.IncentiveMasks, ParentDownloader.ParentPublisher.CurrentOrganizationID, ParentDownloader.Settings.LocalDir);

			foreach (var file in files)
			{
				try
				{
					var incentive = iLoader.LoadFile<IncentivePrograms>(file.Name);

					TransferServiceClientFactory.ImportService
						.ImportIncentivePrograms(ClientInfo.WelveDex(), braratroWelveDexIntegration.Adapter.Convert(incentive), incentive.ImportType)
						.CallSync();

					// Successfully imported files are archived with the true flag.
					RmsHelper.MoveFilesToProcessed(new List<FileItem> { FileItem.CreateFromFilePath(file.Name, 0) }, ParentDownloader.Settings.LocalDir, true);
				}
				catch (BrarovoServiceConnectionException connEx)
				{
					// A connection failure leaves the file in place so it is retried on the next
					// pass.
					LOG.Error("ImportIncentive ConnectionException", connEx);
				}
				catch (Exception ex)
				{
					LOG.ErrorFormat("Failed ImportIncentive {0}, er {1}", file, ex);
					// Any other failure archives the file with the false flag so it is not
					// retried.
					RmsHelper.MoveFilesToProcessed(new List<FileItem> { FileItem.CreateFromFilePath(file.Name, 0) }, ParentDownloader.Settings.LocalDir, false);
				}
			}
		}

		private static bool IsInOpenSession(FileItem item, HashSet<DateTime> openedSessionDates)
		{
			// последняя проверка по открытым сессиям
			if (openedSessionDates != null)
			{
				// A file is held back when some open session started less than 48 hours ago and is
				// dated before the file; e.g. a session opened yesterday blocks a file dated
				// today, while a session from three days ago is disregarded.
				foreach (var date in openedSessionDates.Where(d => item.Date > d.Date && (DateTime.Now - d.Date).TotalHours < 48d))
				{
					LOG.DebugFormat("Import skipped: File.Date ({0}) > OpenedSessionDay.Date ({1})", item.Date, date.Date);
					return true;
				}
			}

			// A null set, which happens when the fetch was never made, never blocks a file.
			return false;
		}

		private string GetEventName(FileItem file)
		{
			// Menu files report under "importMenu"; every other type, staff included, reports
			// under "importStuff".
			if (file.FileType == FileType.MENU)
				return "importMenu";

			return "importStuff";
		}

		/// <summary>
		/// Проверить наличие файлов для загрузки в braratroRMS.
		/// </summary>
		private void CheckForImport()
		{
			LOG.Debug("Check for import files..");

			// Connects again before each pass, so the RMS connection is in place whenever the pass
			// is triggered.
			RmsHelper.ConnectToRms(Settings.RmsConnection);

			RmsFrom1CDownloaderDataProcessorLocalState localState = ParentDownloader.ParentPublisher.GetLocalState<RmsFrom1CDownloaderDataProcessorLocalState>();
			try
			{
				// The saved day advances only when at least one file was imported; a pass with
				// nothing imported leaves it unchanged.
				if (CheckForImport(localState.LastOperationalDayDate, GetRmsFrom1CFilesMasks(), out var processedDay))
				{
					if (processedDay.HasValue)
						localState.LastOperationalDayDate = processedDay.Value;
				}
			}
			catch (Exception ex)
			{
				// The exception is logged and rethrown; the finally block still saves the state
				// first.
				LOG.Error("Unhandled exception has been throw: " + ex);
				throw;
			}
			finally
			{
				// сохраняем состояния
				ObjectStateSaver.SaveObjectState(
					ParentDownloader.ParentPublisher.GetLocalStateFilePath(typeof(RmsFrom1CDownloaderDataProcessorLocalState)),
					localState);
			}
		}

		/// <summary>
		/// Загружает файлы из директории в braratroRMS.
		/// </summary>
		/// <param name="files">Список файлов для загрузки</param>
		/// <param name="loader">Эземпляр объекта-загрузчика файлов из директории.</param>
		private List<FileItem> ImportToRms(IEnumerable<FileItem> files, iLoader loader)
		{
			// Collects only the files whose import threw; the caller removes these from the
			// success list.
			List<FileItem> badFiles = new List<FileItem>();

			RmsHelper.ConnectToRms(Settings.RmsConnection);

			foreach (var file in files)
			{
				// Files without a date are skipped here without a response or event.
				if (file.Date == null)
					continue;

				// Starts as ProcessingAckDone so that, unless changed below, OnItemProcessed does
				// not transmit it.
				var response = new PublisherResponse
				{
					Message = string.Empty,
					ContainerID = Guid.Empty,
					ResponseType = ResponseType.ProcessingAckDone,
					OrgID = ParentDownloader.ParentPublisher.CurrentOrganizationID
				};

				var item = new RMSFrom1CDataProcessingItem(file);
				LOG.Debug("Process file: " + file.FullPath);

				try
				{
					if (file.FileType == FileType.MENU)
					{
						LOG.Debug("Import menu to RMS...");

						global::braratroWelveDexIntegration.braratroWelveDexIntegration.ImportMenuFromKUT(
							loader,
							file?.Date ?? new DateTime(),
							file.PointOfSaleId,
							file.IsEmergency);
						// Only a menu import sets ProcessingDone; a staff success keeps the
						// initial type.
						response.ResponseType = ResponseType.ProcessingDone;
					}
					else if (file.FileType == FileType.STAFF)
					{
						LOG.Debug("Import staff to RMS...");
						global::braratroWelveDexIntegration.braratroWelveDexIntegration.ImportStaffFromZUP(
							loader,
							file?.Date ?? new DateTime(),
							file.PointOfSaleId,
							file.IsEmergency);
					}
					else
					{
						LOG.Error("Unsupported file type: " + file.FileType);
					}
				}
				catch (Exception ex)
				{
					// A failure marks the response as failed, records the file as bad and reports
					// a failed event for it, then the loop continues with the next file.
					LOG.Fatal("Can not import file! Data may be corrupted! Exception: " + ex.Message);
					response.Message = ex.Message;
					response.ResponseType = ResponseType.ProcessingFail;
					badFiles.Add(file);

					TransferServiceClientFactory.ImportService
						.CreateEvent(GetEventName(file), ok: false, message: ex.Message, sourceFileName: file.FileName)
						.CallSync();
				}

				// Called for every dated file, successful or not, so each gets its response tagged
				// with its item.
				OnItemProcessed(response, item);
			}

			return badFiles;
		}

		/// <summary>
		/// Разархивирует полученные файлы во временную папку.
		/// </summary>
		/// <param name="data">Полученные данные</param>
		public override void ProcessData(byte[] data)
		{
			// A random name without extension gives each received package its own temporary
			// folder; the path is kept in a field for ProcessCryptoContainerMetaData.
			currentWorkingDir = Path.Combine(
				ParentDownloader.ParentPublisher.LocalTempFolderAbsolutePath,
				Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));

			// создаем рабочую директорию куда будут помещены входные файлы
			LOG.Debug("Create temporary folder: " + currentWorkingDir);
			Directory.CreateDirectory(currentWorkingDir);

			LOG.Debug("Extract compressed files to " + currentWorkingDir);
			// The archive is extracted with Zip1251 into the new folder.
			Zip1251.ExtractZipFile(data, currentWorkingDir);
		}

		public override void ProcessCryptoContainerMetaData(string metadata)
		{
			// The base handling runs before the per-file times are rebuilt and the import starts.
			base.ProcessCryptoContainerMetaData(metadata);

			try
			{
				// The map is rebuilt for each package, so times from an earlier package do not
				// carry over.
				filesLastModified.Clear();
				var metadataDescription = GetDescriptionFromMetadata(metadata);
				if (metadataDescription != null)
				{
					foreach (var file in metadataDescription.LastProcessed)
					{
						// Keyed by the name without directory; when a name repeats, the first
						// entry wins.
						var name = new FileInfo(file.Name).Name;
						if (!filesLastModified.ContainsKey(name))
							filesLastModified.Add(name, file.LastModified);
					}
				}

				// Takes the extracted files matching the subclass masks, encrypts them with the
				// publisher's crypter and places them in the local folder where the import pass
				// looks for them.
				RmsHelper.CryptAndPublish(
					RmsHelper.GetFiles(
						GetRmsFrom1CFilesMasks(),
						ParentDownloader.ParentPublisher.CurrentOrganizationID,
						currentWorkingDir),
					ParentDownloader.Settings.LocalDir,
					ParentDownloader.ParentPublisher.Crypter, GetType());

				CheckForImport();
			}
			finally
			{
				// The temporary folder from ProcessData is removed even if encryption or import
				// throws.
				if (Directory.Exists(currentWorkingDir))
				{
					LOG.Debug("Delete temporary folder: " + currentWorkingDir);
					Directory.Delete(currentWorkingDir, true);
				}
			}
		}

		private _1CToRmsUploadPrepareWorkerLocalState GetDescriptionFromMetadata(string metadata)
		{
			using (var sr = new StringReader(metadata))
			{
				using (var reader = new XmlTextReader(sr))
				{
					// A null resolver stops the reader from fetching external resources referenced
					// by the metadata.
					reader.XmlResolver = null;
					while (reader.Read())
					{
						if (reader.NodeType == XmlNodeType.Element)
							if (reader.Name == "_1CToRmsUploadPrepareWorkerLocalState")
							{
								XmlSerializer serializer = new XmlSerializer(typeof(_1CToRmsUploadPrepareWorkerLocalState));
								// Deserialization starts at the first matching element, so any
								// content around it in the metadata is ignored.
								return (_1CToRmsUploadPrepareWorkerLocalState)serializer.Deserialize(reader);
							}
					}
				}
			}
			// Metadata without that element gives null, and the caller then leaves the map of
			// times empty.
			return null;
		}

		public override void ProcessLocalDownloadedData()
		{
			CheckForImport();
		}

		protected override Type DataSenderLocalStateType
		{
			get
			{
				// Names the same state type that GetDescriptionFromMetadata deserializes from the
				// sender's metadata.
				return typeof(_1CToRmsUploadPrepareWorkerLocalState);
			}
		}

		#region Implementation

		/// <summary>
		/// Last-modified times from the sender, used to compute each file's age during an import
		/// pass.
		/// </summary>
		private readonly Dictionary<string, DateTime> filesLastModified = new Dictionary<string, DateTime>();
		private string currentWorkingDir;

		/// <summary>
		/// Supplies the file masks that select which received and local files this processor
		/// handles.
		/// </summary>
		protected abstract string[] GetRmsFrom1CFilesMasks();

		#endregion

		#endregion
	}

	/// <summary>
	/// Осуществляет обработку меню, загружаемого из 1С и публикует данные в braratroRMS.
	/// </summary>
	public sealed class RmsFrom1CDownloaderDataProcessorMenu : RmsFrom1CDownloaderDataProcessorBase
	{
		#region Properties

		/// <summary>
		/// Отображаемое имя.
		/// </summary>
		public override string DisplayName
		{
			get { return "Загрузка меню из 1С КУТ/ЗУП в braratroRMS"; }
		}

		/// <summary>
		/// Имя файла (маска), получаемого при каждом запросе.
		/// </summary>
		public override string ExportFileName
		{
			get { return BriroZaConstants._1C_TO_RMS_MENU_FILE_NAME; }
		}

		/// <summary>
		/// Тип сопряженного с данным обработчика обработчика, который будет отправлять данные на сервер.
		/// </summary>
		public override Type RelatedDataProcessorType
		{
			get { return typeof(_1CToRmsUploadPrepareWorkerMenu); }
		}

		#endregion

		#region Implementation

		protected override string[] GetRmsFrom1CFilesMasks()
		{
			// Restricts this processor to menu files.
			return RmsHelper.MenuMasks;
		}

		#endregion
	}

	/// <summary>
	/// Осуществляет обработку сотрудников, загружаемых из 1С и публикует данные в braratroRMS.
	/// </summary>
	public sealed class RmsFrom1CDownloaderDataProcessorStaff : RmsFrom1CDownloaderDataProcessorBase
	{
		#region Properties

		/// <summary>
		/// Отображаемое имя.
		/// </summary>
		public override string DisplayName
		{
			get { return "Загрузка сотрудников из 1С КУТ/ЗУП в braratroRMS"; }
		}

		/// <summary>
		/// Имя файла (маска), получаемого при каждом запросе.
		/// </summary>
		public override string ExportFileName
		{
			// Unlike the menu processor, the file name is a literal here rather than a shared
			// constant.
			get { return "CH_BRARATRO_ST.xml"; }
		}

		/// <summary>
		/// Тип сопряженного с данным обработчика обработчика, который будет отправлять данные на сервер.
		/// </summary>
		public override Type RelatedDataProcessorType
		{
			get { return typeof(_1CToRmsUploadPrepareWorkerStaff); }
		}

		#endregion

		#region Implementation

		protected override string[] GetRmsFrom1CFilesMasks()
		{
			// Restricts this processor to staff files.
			return RmsHelper.StaffMasks;
		}

		#endregion
	}
}
