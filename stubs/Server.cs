// Replacement for the RMS / Chain back-office server and its client library. The store is an XML
// file on this machine, opened by ServerSession.Connect at the settings' address and written back
// after every change; the service calls read and change it. Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Brarovo.Common;
using Brarovo.Common.Extensions;
using Brarovo.Data;
using Brarovo.Framework.RmsServer;
using braratroWelveDexInterface;
using StoreHouse;

namespace Brarovo.Framework.RmsServer
{
	/// <summary>Everything the server keeps; the store file is this object as XML.</summary>
	[XmlRoot("store")]
	public class StoreData
	{
		[XmlAttribute("departmentId")] public string DepartmentId { get; set; }
		[XmlAttribute("revision")] public int Revision { get; set; }
		public List<Department> Departments { get; set; } = new List<Department>();
		public List<ExternalCafeSession> Sessions { get; set; } = new List<ExternalCafeSession>();
		public List<ExternalAttendance> Attendances { get; set; } = new List<ExternalAttendance>();
		public List<Product> Products { get; set; } = new List<Product>();
		public List<PriceListItem> PriceList { get; set; } = new List<PriceListItem>();
		public List<TreeMenuChangeDocument> MenuDocuments { get; set; } = new List<TreeMenuChangeDocument>();
		public List<Menu> ImportedMenus { get; set; } = new List<Menu>();
		public List<Employee> Employees { get; set; } = new List<Employee>();
		public List<Announcement> Announcements { get; set; } = new List<Announcement>();
		public List<IncentiveProgram> IncentivePrograms { get; set; } = new List<IncentiveProgram>();
		public List<ExternalCafeSession> ExternalSales { get; set; } = new List<ExternalCafeSession>();
		public List<ServerEvent> Events { get; set; } = new List<ServerEvent>();
		public List<SynchroEntity> Synchronizations { get; set; } = new List<SynchroEntity>();
		public List<ShMenuNumber> StoreHouseNumbers { get; set; } = new List<ShMenuNumber>();
	}

	public static class RmsStore
	{
		private static readonly XmlSerializer serializer = new XmlSerializer(typeof(StoreData));
		private static readonly object storeLock = new object();
		private static string storePath;
		private static StoreData data;
		private static ISynchronizer synchronizer;

		public static void Open(string path, ISynchronizer eventSynchronizer)
		{
			using (var stream = File.OpenRead(path))
			{
				var opened = (StoreData)serializer.Deserialize(stream);
				lock (storeLock)
				{
					data = opened;
					storePath = path;
					synchronizer = eventSynchronizer;
				}
			}
		}

		public static void Close()
		{
			lock (storeLock)
				data = null;
		}

		/// <summary>Reads the open store.</summary>
		public static T Read<T>(Func<StoreData, T> read)
		{
			lock (storeLock)
			{
				if (data == null)
					throw new BrarovoServiceConnectionException("Not connected to the server");
				return read(data);
			}
		}

		/// <summary>Changes the open store and writes it back.</summary>
		public static T Change<T>(Func<StoreData, T> change)
		{
			lock (storeLock)
			{
				T result = Read(change);
				using (var stream = File.Create(storePath))
					serializer.Serialize(stream, data);
				return result;
			}
		}

		public static void Change(Action<StoreData> change)
		{
			Change(d => { change(d); return true; });
		}

		/// <summary>Closes the open session of that number and raises the state-change event.</summary>
		public static void CloseSession(int sessionNumber)
		{
			Change(d =>
			{
				ExternalCafeSession session = d.Sessions.Single(s => s.SessionNumber == sessionNumber && s.DateTimeClosed == null);
				session.DateTimeClosed = DateTime.Now;
				session.Revision = ++d.Revision;
				return session;
			});
			synchronizer.BeginInvoke(new Action<object>(arg => OperationalDayManager.INSTANCE.RaiseStateChange()), null).WaitForEnd();
		}
	}
}

namespace Brarovo.Framework.Data
{
	public enum ConnectionResult
	{
		OK,
		SERVER_NOT_AVAILABLE
	}

	public static class ServerSession
	{
		public static ConnectionResult Connect(string clientType, string address, string login, string password, ISynchronizer synchronizer)
		{
			try
			{
				RmsStore.Open(address, synchronizer);
				return ConnectionResult.OK;
			}
			catch (Exception)
			{
				return ConnectionResult.SERVER_NOT_AVAILABLE;
			}
		}

		public static void Disconnect()
		{
			RmsStore.Close();
		}

		/// <summary>Sign-in is not rebuilt here: the store takes any user.</summary>
		public static string GetDefaultIntegrationUserPassword()
		{
			return string.Empty;
		}
	}

	public interface IEntitiesProvider
	{
	}

	public interface IEntitiesProviderFactory
	{
		IEntitiesProvider Create();
	}

	/// <summary>Entities of the open store, as the client made by EntitiesProviderFactory sees them.</summary>
	public class EntityManager : IEntitiesProvider
	{
		private static IEntitiesProviderFactory factory;
		private static EntityManager instance;

		public static IEntitiesProviderFactory EntitiesProviderFactory
		{
			get { return factory; }
			set
			{
				factory = value;
				instance = null;
			}
		}

		public static EntityManager INSTANCE => instance ?? (instance = (EntityManager)factory.Create());

		public virtual int EntitiesUpdateRevision => RmsStore.Read(d => d.Revision);

		public ReadOnlyCollection<T> GetAllNotDeleted<T>() where T : DepartmentEntity
		{
			return RmsStore.Read(d => d.Departments.OfType<T>().Where(e => !e.Deleted).ToList().AsReadOnly());
		}
	}

	/// <summary>Keeps no copy of the store: the revision is unknown (-1) until it is asked for.</summary>
	public class NonCacheEntityManager : EntityManager
	{
		private int revision = -1;

		public override int EntitiesUpdateRevision => revision;

		public void UpdateCurrentRevision()
		{
			revision = base.EntitiesUpdateRevision;
		}
	}

	public class RMSEntityManager : EntityManager
	{
		public virtual string CacheFilePath => null;
	}

	public class FilteredEntityManager : EntityManager
	{
		public static readonly List<Type> FilteredTypes = new List<Type>();

		public static void AddFilteredTypes(List<Type> types)
		{
			FilteredTypes.AddRange(types.Except(FilteredTypes).ToList());
		}
	}

	public class NonCacheEntitiesProviderFactory : IEntitiesProviderFactory
	{
		public IEntitiesProvider Create() => new NonCacheEntityManager();
	}

	public class FilteredEntitiesProviderFactory : IEntitiesProviderFactory
	{
		public IEntitiesProvider Create() => new FilteredEntityManager();
	}

	public class RmsEntitiesProviderFactory : IEntitiesProviderFactory
	{
		public IEntitiesProvider Create() => new RMSEntityManager();
	}
}

namespace Brarovo.Data
{
	public class BrarovoServiceConnectionException : Exception
	{
		public BrarovoServiceConnectionException(string message) : base(message)
		{
		}
	}

	public enum EntityCacheMode
	{
		Light,
		Modifiable,
		EMPTY = Light,
		SYNCED = Modifiable
	}

	public enum CashSystem
	{
		IIKORMS,
		RKEEPER
	}

	public enum SynchroEntityStatus
	{
		SUCCESS,
		FAILED,
		NODATA
	}

	/// <summary>Stand-in: the store's XML serializer knows every entity class already.</summary>
	public static class EntitiesRegistry
	{
		public static void RegisterClasses()
		{
		}
	}

	/// <summary>Stand-in: the store's XML serializer knows every transfer class already.</summary>
	public static class TransferEntitiesRegistry
	{
		public static void RegisterClasses()
		{
		}
	}

	/// <summary>Stand-in for the client's listener of server updates: the store is read directly.</summary>
	public class UpdateManager
	{
		public static readonly UpdateManager INSTANCE = new UpdateManager();

		public bool Listening { get; private set; }
		public int ConnectTimeout { get; private set; }
		public int CallTimeout { get; private set; }

		public void BeginListen()
		{
			Listening = true;
		}

		public void SetServerTimeout(int connectTimeout, int callTimeout)
		{
			ConnectTimeout = connectTimeout;
			CallTimeout = callTimeout;
		}
	}

	public class OperationalDayManager
	{
		public static readonly OperationalDayManager INSTANCE = new OperationalDayManager();

		/// <summary>Raised when a session opens or closes.</summary>
		public event Action StateChange;

		internal void RaiseStateChange()
		{
			StateChange?.Invoke();
		}
	}

	public class ClientInfo
	{
		public string Name { get; private set; }

		public static ClientInfo CoffeHouse() => new ClientInfo { Name = "CoffeHouse" };
		public static ClientInfo WelveDex() => new ClientInfo { Name = "WelveDex" };
		public static ClientInfo ChainRms() => new ClientInfo { Name = "ChainRms" };
	}

	internal static class ServiceCall
	{
		/// <summary>Changes the store and answers that it did.</summary>
		internal static ServiceCall<bool> Change(Action<StoreData> change)
		{
			RmsStore.Change(change);
			return new ServiceCall<bool>(true);
		}
	}

	/// <summary>A service answer, taken with CallSync.</summary>
	public class ServiceCall<T>
	{
		private readonly T result;

		public ServiceCall(T result)
		{
			this.result = result;
		}

		public T CallSync()
		{
			return result;
		}
	}

	public class ByValue<T>
	{
		public ByValue(T value)
		{
			Value = value;
		}

		public T Value { get; }
	}

	public class Pair<TFirst, TSecond>
	{
		public TFirst First { get; set; }
		public TSecond Second { get; set; }
	}

	public class DateInterval
	{
		public DateInterval(DateTime from, DateTime to)
		{
			From = from;
			To = to;
		}

		public DateTime From { get; }
		public DateTime To { get; }
	}

	/// <summary>The cafe's setup entity; the light client always caches it.</summary>
	public class CafeSetup
	{
	}

	public class DepartmentEntity
	{
		[XmlAttribute] public string DepartmentId { get; set; }
		[XmlAttribute] public string Name { get; set; }
		[XmlAttribute] public bool Deleted { get; set; }
	}

	public class Department : DepartmentEntity
	{
		[XmlAttribute] public CashSystem CashSystem { get; set; }
		public bool? UnloadNow { get; set; }
		public DateTime? UnloadTime { get; set; }
	}

	public class TreeMenuChangeDocument
	{
		[XmlAttribute] public string DepartmentId { get; set; }
		[XmlAttribute] public DateTime Date { get; set; }
		public DateTime? NullableDateModified { get; set; }
		public DateTime DateModified => NullableDateModified.GetValueOrFakeDefault();
	}

	/// <summary>A menu item of the server, with its menu number.</summary>
	public class Product
	{
		[XmlAttribute] public Guid Id { get; set; }
		[XmlAttribute] public int Number { get; set; }
		[XmlAttribute] public string Name { get; set; }
	}

	/// <summary>A product's price for a department from a date, until an optional end.</summary>
	public class PriceListItem
	{
		[XmlAttribute] public string DepartmentId { get; set; }
		[XmlAttribute] public Guid ProductId { get; set; }
		[XmlAttribute] public decimal Price { get; set; }
		[XmlAttribute] public DateTime DateFrom { get; set; }
		public DateTime? DateTo { get; set; }
	}

	public class PriceList
	{
		public List<PriceListRow> Rows { get; set; } = new List<PriceListRow>();
	}

	public class PriceListRow
	{
		public string DepartmentId { get; set; }
		public int Number { get; set; }
		public string Name { get; set; }
		public decimal Price { get; set; }
	}

	public class SynchroEntity
	{
		public SynchroEntity()
		{
		}

		public SynchroEntity(Guid id, Department department, SynchroEntityStatus status, DateTime? exportDate, DateTime? importDate)
		{
			Id = id;
			DepartmentId = department?.DepartmentId;
			Status = status;
			ExportDate = exportDate;
			ImportDate = importDate;
		}

		public Guid Id { get; set; }
		public string DepartmentId { get; set; }
		public SynchroEntityStatus Status { get; set; }
		public DateTime? ExportDate { get; set; }
		public DateTime? ImportDate { get; set; }
	}

	public class ServerEvent
	{
		[XmlAttribute] public string Type { get; set; }
		[XmlAttribute] public bool Ok { get; set; }
		[XmlAttribute] public string SourceFileName { get; set; }
		[XmlAttribute] public DateTime Date { get; set; }
		public string Message { get; set; }
	}

	public class ExternalCafeSession
	{
		public Guid? Id { get; set; }
		public string DepartmentId { get; set; }
		public int SessionNumber { get; set; }
		public int? SessionFiscalNumber { get; set; }
		public int? ExportSessionNumber { get; set; }
		public DateTime? OperDay { get; set; }
		public DateTime? DateTimeOpened { get; set; }
		public DateTime? DateTimeClosed { get; set; }
		/// <summary>The store revision of the session's last change.</summary>
		public int Revision { get; set; }
		public List<ExternalSale> Sales { get; set; } = new List<ExternalSale>();
	}

	public class ExternalSale
	{
		[XmlAttribute] public string Product { get; set; }
		[XmlAttribute] public decimal Amount { get; set; }
		[XmlAttribute] public decimal Sum { get; set; }
	}

	public class ExternalAttendance
	{
		[XmlAttribute] public string Employee { get; set; }
		[XmlAttribute] public DateTime Date { get; set; }
		[XmlAttribute] public decimal Hours { get; set; }
		[XmlAttribute] public int Revision { get; set; }
	}

	public class ExternalTimeSheet
	{
		public string DepartmentId { get; set; }
		public int Number { get; set; }
		public List<ExternalAttendance> Employees { get; set; } = new List<ExternalAttendance>();
	}

	public class ExternalSalesData
	{
		public int? Revision { get; set; }
		public List<ExternalCafeSession> Sessions { get; set; }
	}

	public class Employee
	{
		[XmlAttribute] public string Code { get; set; }
		[XmlAttribute] public string Name { get; set; }
	}

	public class Announcement
	{
		public string Text { get; set; }
		public DateTime DateFrom { get; set; }
		public DateTime DateTo { get; set; }
	}

	public class IncentiveProgram
	{
		public string Name { get; set; }
		public decimal Percent { get; set; }
	}

	public static class ServiceClientFactory
	{
		public static readonly BrarovoSetupService BrarovoSetupService = new BrarovoSetupService();
		public static readonly EventsService EventsService = new EventsService();
		public static readonly SynchroEntityService SynchroEntityService = new SynchroEntityService();
		public static readonly CorporationService CorporationService = new CorporationService();
		public static readonly DepartmentService DepartmentService = new DepartmentService();
	}

	public static class TransferServiceClientFactory
	{
		public static readonly ExportService ExportService = new ExportService();
		public static readonly ImportService ImportService = new ImportService();
	}

	public class BrarovoSetupService
	{
		public ServiceCall<string> GetDepartmentId()
		{
			return new ServiceCall<string>(RmsStore.Read(d => d.DepartmentId));
		}
	}

	public class EventsService
	{
		public ServiceCall<bool> CreateExportedToKUTZUPEvent(bool ok, string message)
		{
			return TransferServiceClientFactory.ImportService.CreateEvent("exportedToKUTZUP", ok, message);
		}
	}

	public class SynchroEntityService
	{
		public ServiceCall<bool> CreateSynchroEntity(ByValue<SynchroEntity> synchroEntity)
		{
			return ServiceCall.Change(d => d.Synchronizations.Add(synchroEntity.Value));
		}
	}

	public class CorporationService
	{
		public ServiceCall<bool> SetUnloadNow(List<Department> departments, bool unloadNow)
		{
			var ids = departments.Select(d => d.DepartmentId).ToList();
			departments.ForEach(x => x.UnloadNow = unloadNow);
			return ServiceCall.Change(d => d.Departments.Where(x => ids.Contains(x.DepartmentId)).ToList().ForEach(x => x.UnloadNow = unloadNow));
		}
	}

	public class DepartmentService
	{
		public ServiceCall<ICollection<TreeMenuChangeDocument>> GetMenuChangeDocumentsByDepartmentAndDate(DateInterval interval, HashSet<DepartmentEntity> departments)
		{
			var ids = departments.Select(d => d.DepartmentId).ToList();
			return new ServiceCall<ICollection<TreeMenuChangeDocument>>(RmsStore.Read(d => d.MenuDocuments
				.Where(doc => ids.Contains(doc.DepartmentId) && doc.Date >= interval.From && doc.Date <= interval.To).ToList()));
		}
	}

	public class ExportService
	{
		/// <summary>The revision before the first session closed on or after the date.</summary>
		public ServiceCall<int> GetRevisionByDate(DateTime date)
		{
			return new ServiceCall<int>(RmsStore.Read(d => RevisionBefore(d, d.Sessions.Where(s => s.DateTimeClosed >= date).Select(s => s.Revision))));
		}

		/// <summary>The revision before the first attendance dated on or after the date.</summary>
		public ServiceCall<int> GetMinRevisionByDateForAttendances(DateTime date)
		{
			return new ServiceCall<int>(RmsStore.Read(d => RevisionBefore(d, d.Attendances.Where(a => a.Date >= date).Select(a => a.Revision))));
		}

		private static int RevisionBefore(StoreData data, IEnumerable<int> revisions)
		{
			return revisions.Any() ? revisions.Min() - 1 : data.Revision;
		}

		/// <summary>Sessions changed after the revision, with the newest revision.</summary>
		public ServiceCall<ExternalSalesData> ExportSessionsByRevision(int revision, bool closedOnly, ClientInfo clientInfo, int? lastExportNumber)
		{
			return new ServiceCall<ExternalSalesData>(RmsStore.Change(d => new ExternalSalesData
			{
				Revision = d.Revision,
				Sessions = Number(d, d.Sessions.Where(s => s.Revision > revision && (!closedOnly || s.DateTimeClosed != null)), lastExportNumber)
			}));
		}

		public ServiceCall<List<ExternalCafeSession>> ExportSessionByIds(List<Guid> ids, ClientInfo clientInfo, int? lastExportNumber)
		{
			return new ServiceCall<List<ExternalCafeSession>>(RmsStore.Change(d => Number(d, d.Sessions.Where(s => ids.Contains(s.Id.GetValueOrFakeDefault())), lastExportNumber)));
		}

		/// <summary>Gives the sessions without an export number the next ones after the last given.</summary>
		private static List<ExternalCafeSession> Number(StoreData data, IEnumerable<ExternalCafeSession> sessions, int? lastExportNumber)
		{
			var result = sessions.OrderBy(s => s.DateTimeClosed).ToList();
			int number = lastExportNumber.GetValueOrFakeDefault();
			foreach (var session in result)
			{
				session.ExportSessionNumber = session.ExportSessionNumber ?? ++number;
				session.DepartmentId = data.DepartmentId;
			}
			return result;
		}

		public ServiceCall<Pair<int, ExternalTimeSheet>> ExportEmployeeAttendancesByRevision(int revision, ClientInfo clientInfo)
		{
			return new ServiceCall<Pair<int, ExternalTimeSheet>>(RmsStore.Read(d => new Pair<int, ExternalTimeSheet>
			{
				First = d.Revision,
				Second = new ExternalTimeSheet { DepartmentId = d.DepartmentId, Employees = d.Attendances.Where(a => a.Revision > revision).ToList() }
			}));
		}

		/// <summary>Sessions closed in the period, and the open ones.</summary>
		public ServiceCall<List<ExternalCafeSession>> SelectSessionsByEndDate(DateTime from, DateTime to, ClientInfo clientInfo)
		{
			return new ServiceCall<List<ExternalCafeSession>>(RmsStore.Read(d => d.Sessions.Where(s => s.DateTimeClosed == null || (s.DateTimeClosed >= from && s.DateTimeClosed <= to)).ToList()));
		}

		public ServiceCall<HashSet<DateTime>> GetOpenedSessionDates()
		{
			return new ServiceCall<HashSet<DateTime>>(RmsStore.Read(d => new HashSet<DateTime>(d.Sessions.Where(s => s.DateTimeClosed == null).Select(s => s.DateTimeOpened.GetValueOrFakeDefault()))));
		}

		/// <summary>The prices of the departments' products in force during the period.</summary>
		public ServiceCall<PriceList> ExportPriceListForDepartments(DateTime dateFrom, DateTime dateTo, List<DepartmentEntity> departments, ClientInfo clientInfo)
		{
			var ids = departments.Select(d => d.DepartmentId).ToList();
			return new ServiceCall<PriceList>(RmsStore.Read(d => new PriceList
			{
				Rows = (from item in d.PriceList
						join product in d.Products on item.ProductId equals product.Id
						where ids.Contains(item.DepartmentId) && item.DateFrom <= dateTo && (item.DateTo == null || item.DateTo >= dateFrom)
						select new PriceListRow { DepartmentId = item.DepartmentId, Number = product.Number, Name = product.Name, Price = item.Price }).ToList()
			}));
		}
	}

	public class ImportService
	{
		public ServiceCall<bool> CreateEvent(string type, bool ok = true, string message = null, string sourceFileName = null)
		{
			return ServiceCall.Change(d => d.Events.Add(new ServerEvent { Type = type, Ok = ok, Message = message, SourceFileName = sourceFileName, Date = DateTime.Now }));
		}

		public ServiceCall<bool> ImportAnnouncements(ClientInfo clientInfo, List<Announcement> announcements, ImportType importType)
		{
			return ServiceCall.Change(d => Import(d.Announcements, announcements, importType));
		}

		public ServiceCall<bool> ImportIncentivePrograms(ClientInfo clientInfo, List<IncentiveProgram> programs, ImportType importType)
		{
			return ServiceCall.Change(d => Import(d.IncentivePrograms, programs, importType));
		}

		private static void Import<T>(List<T> target, List<T> items, ImportType importType)
		{
			if (importType == ImportType.REPLACE)
				target.Clear();
			target.AddRange(items);
		}

		/// <summary>Keeps the sessions; with overwrite, a kept session of the same id is replaced.</summary>
		public ServiceCall<bool> ImportExternalSalesData(List<ExternalCafeSession> sessions, bool overwrite)
		{
			return ServiceCall.Change(d =>
			{
				if (overwrite)
					d.ExternalSales.RemoveAll(s => sessions.Any(n => n.Id == s.Id));
				d.ExternalSales.AddRange(sessions);
			});
		}
	}
}
