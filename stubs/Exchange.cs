// Replacement for the accounting system's exchange library: exchange file names, the loader that
// writes and reads the files (XML of the data, inside a crypto container when XMLHelper.Crypter is
// set), the export of sales and attendance, and the import of menus, staff, announcements and
// incentive programs into the server's store. Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Brarovo.Common.Extensions;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto;
using Brarovo.Framework.RmsServer;
using Brarovo.Framework.Xml;
using braratroWelveDexInterface;

namespace braratroWelveDexInterface
{
	public class FileType
	{
		public static readonly FileType MENU = new FileType { Name = "menu" };
		public static readonly FileType STAFF = new FileType { Name = "staff" };
		public static readonly FileType SALE = new FileType { Name = "sale" };
		public static readonly FileType TIME = new FileType { Name = "time" };
		public static readonly FileType ANNOUNCEMENT = new FileType { Name = "announcement" };
		public static readonly FileType INCENTIVE = new FileType { Name = "incentive" };

		private static readonly FileType[] all = { MENU, STAFF, SALE, TIME, ANNOUNCEMENT, INCENTIVE };

		public string Name { get; set; }

		internal static FileType Find(string name)
		{
			return all.FirstOrDefault(t => t.Name == name);
		}
	}

	/// <summary>An exchange file: {PointOfSaleId}_{yyyyMMdd}_{kind}[-em].dat.</summary>
	public class FileItem
	{
		private const string EMERGENCY = "-em";

		public string PointOfSaleId { get; set; }
		public DateTime? Date { get; set; }
		public FileType FileType { get; set; }
		public bool IsEmergency { get; set; }
		public string FileName { get; set; }
		public string FullPath { get; set; }

		public static FileItem CreateFromFilePath(string path)
		{
			return CreateFromFilePath(path, 0);
		}

		/// <summary>The parts of the name that fit; flags are not used by this library's files.</summary>
		public static FileItem CreateFromFilePath(string path, int flags)
		{
			bool success;
			return CreateFromFilePath(path, flags, out success);
		}

		public static FileItem CreateFromFilePath(string path, int flags, out bool success)
		{
			var item = new FileItem { FullPath = path, FileName = Path.GetFileName(path) };
			string[] parts = Path.GetFileNameWithoutExtension(path).Split('_');
			success = false;
			if (parts.Length < 3 || Path.GetExtension(path) != ".dat")
				return item;
			string kind = parts[parts.Length - 1];
			item.IsEmergency = kind.EndsWith(EMERGENCY);
			item.FileType = FileType.Find(item.IsEmergency ? kind.Substring(0, kind.Length - EMERGENCY.Length) : kind);
			item.PointOfSaleId = string.Join("_", parts.Take(parts.Length - 2));
			DateTime date;
			if (DateTime.TryParseExact(parts[parts.Length - 2], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
				item.Date = date;
			success = item.FileType != null && item.Date != null && item.PointOfSaleId.Length > 0;
			return item;
		}

		internal static string MakeFileName(string pointOfSaleId, DateTime date, FileType type, bool isEmergency)
		{
			return pointOfSaleId + "_" + date.ToString("yyyyMMdd") + "_" + type.Name + (isEmergency ? EMERGENCY : "") + ".dat";
		}

		public override string ToString()
		{
			return (FileType == null ? "?" : FileType.Name) + (IsEmergency ? " (emergency)" : "") + " of " + PointOfSaleId + " for " + Date.GetValueOrFakeDefault().ToString("yyyy-MM-dd");
		}
	}

	public class iLoader
	{
		public string XmlSavePath { get; set; }
		public string XmlLoadPath { get; set; }

		public void SaveFile(DateTime date, string departmentId, Menu menu, bool isEmergency)
		{
			menu.DepartmentId = departmentId;
			menu.Date = date;
			Save(FileItem.MakeFileName(departmentId, date, FileType.MENU, isEmergency), menu);
		}

		internal void Save(string fileName, object data)
		{
			var xml = new MemoryStream();
			new XmlSerializer(data.GetType()).Serialize(xml, data);
			string path = Path.Combine(XmlSavePath, fileName);
			string error;
			if (XMLHelper.Crypter == null)
				File.WriteAllBytes(path, xml.ToArray());
			else if (!CryptoContainerHelper.WriteContainer(XMLHelper.Crypter, xml.ToArray(), out error, path, typeof(iLoader), null))
				throw new BrarovoException(error);
		}

		public static T LoadFile<T>(string path)
		{
			byte[] data = File.ReadAllBytes(path);
			if (XMLHelper.Crypter != null)
			{
				CryptoContainerInfo info;
				string error;
				if (!CryptoContainerHelper.ReadContainer(path, out info, out error))
					throw new BrarovoException(error);
				data = XMLHelper.Crypter.DecryptData(info.Data);
			}
			return (T)new XmlSerializer(typeof(T)).Deserialize(new MemoryStream(data));
		}
	}

	public enum ImportType
	{
		ADD,
		REPLACE
	}

	public class Menu
	{
		public string DepartmentId { get; set; }
		public DateTime Date { get; set; }
		public bool IsEmergency { get; set; }
		public List<MenuItem> Items { get; set; } = new List<MenuItem>();
	}

	public class MenuItem
	{
		[XmlAttribute] public int Number { get; set; }
		[XmlAttribute] public string Name { get; set; }
		[XmlAttribute] public decimal Price { get; set; }
	}

	public class Staff
	{
		public List<Employee> Employees { get; set; } = new List<Employee>();
	}

	public class AnnouncementList
	{
		public ImportType ImportType { get; set; }
		public List<AnnouncementItem> Items { get; set; } = new List<AnnouncementItem>();
	}

	public class AnnouncementItem
	{
		[XmlAttribute] public string Text { get; set; }
		[XmlAttribute] public DateTime From { get; set; }
		[XmlAttribute] public DateTime To { get; set; }
	}

	public class IncentivePrograms
	{
		public ImportType ImportType { get; set; }
		public List<IncentiveProgramItem> Programs { get; set; } = new List<IncentiveProgramItem>();
	}

	public class IncentiveProgramItem
	{
		[XmlAttribute] public string Name { get; set; }
		[XmlAttribute] public decimal Percent { get; set; }
	}
}

namespace braratroWelveDexIntegration
{
	public enum SaleSortMode
	{
		/// <summary>Sessions go to the day they closed on.</summary>
		DATE,
		/// <summary>Sessions go to their operational day.</summary>
		ByBusinessDays
	}

	public enum MenuSortMode
	{
		/// <summary>Items in the order the price list gives them.</summary>
		UNSPECIFIED
	}

	public static class Adapter
	{
		public static List<Announcement> Convert(AnnouncementList list)
		{
			return list.Items.Select(i => new Announcement { Text = i.Text, DateFrom = i.From, DateTo = i.To }).ToList();
		}

		public static List<IncentiveProgram> Convert(IncentivePrograms programs)
		{
			return programs.Programs.Select(p => new IncentiveProgram { Name = p.Name, Percent = p.Percent }).ToList();
		}

		public static Menu Convert(PriceList priceList, MenuSortMode sortMode)
		{
			return new Menu { Items = priceList.Rows.Select(r => new MenuItem { Number = r.Number, Name = r.Name, Price = r.Price }).ToList() };
		}
	}

	public static class braratroWelveDexIntegration
	{
		/// <summary>Writes one sale file a day, the day's sessions joined into one session.</summary>
		public static void ExportOperationalDayWithOneSession(iLoader loader, List<ExternalCafeSession> sessions, SaleSortMode sortMode = SaleSortMode.DATE)
		{
			Func<ExternalCafeSession, DateTime> day = s => sortMode == SaleSortMode.DATE ? s.DateTimeClosed.ToDateTime().Date : s.OperDay.ToDateTime().Date;
			foreach (var group in sessions.GroupBy(s => new { s.DepartmentId, Day = day(s) }))
			{
				var ordered = group.OrderBy(s => s.DateTimeClosed).ToList();
				var joined = new ExternalCafeSession
				{
					DepartmentId = group.Key.DepartmentId,
					OperDay = group.Key.Day,
					SessionNumber = ordered[0].SessionNumber,
					ExportSessionNumber = ordered.Max(s => s.ExportSessionNumber),
					DateTimeOpened = ordered.Min(s => s.DateTimeOpened),
					DateTimeClosed = ordered.Max(s => s.DateTimeClosed),
					Sales = ordered.SelectMany(s => s.Sales).ToList()
				};
				loader.Save(FileItem.MakeFileName(group.Key.DepartmentId, group.Key.Day, FileType.SALE, false), joined);
			}
		}

		public static void ExportTimeSheetToCUT(iLoader loader, ExternalTimeSheet timeSheet, int number)
		{
			timeSheet.Number = number;
			loader.Save(FileItem.MakeFileName(timeSheet.DepartmentId, DateTime.Today, FileType.TIME, false), timeSheet);
		}

		public static void ImportMenuFromKUT(iLoader loader, DateTime date, string pointOfSaleId, bool isEmergency)
		{
			var menu = iLoader.LoadFile<Menu>(Path.Combine(loader.XmlLoadPath, FileItem.MakeFileName(pointOfSaleId, date, FileType.MENU, isEmergency)));
			menu.DepartmentId = pointOfSaleId;
			menu.Date = date;
			menu.IsEmergency = isEmergency;
			RmsStore.Change(d => d.ImportedMenus.Add(menu));
		}

		/// <summary>The staff of the file replaces the server's staff.</summary>
		public static void ImportStaffFromZUP(iLoader loader, DateTime date, string pointOfSaleId, bool isEmergency)
		{
			var staff = iLoader.LoadFile<Staff>(Path.Combine(loader.XmlLoadPath, FileItem.MakeFileName(pointOfSaleId, date, FileType.STAFF, isEmergency)));
			RmsStore.Change(d => { d.Employees = staff.Employees; });
		}
	}
}
