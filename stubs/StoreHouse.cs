// Replacement for StoreHouse's mapping of menu numbers and its reader of the RKeeper database.
// The mapping's own table of numbers is kept in the server store beside the server's menu items.
// The RKeeper database is a plain text file, one sale a line (see README). Only what the plug-in
// calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Brarovo.Data;
using Brarovo.Framework.RmsServer;
using StoreHouse;

namespace StoreHouse
{
	/// <summary>StoreHouse's number for a server menu item.</summary>
	public class ShMenuNumber
	{
		public Guid ProductId { get; set; }
		public int Number { get; set; }
	}
}

namespace Brarovo.StoreHouseInterface
{
	public enum ShExportWarningsMode
	{
		DEFAULT
	}

	public class MappingSHExport
	{
		private List<ShMenuNumber> numbers;

		/// <summary>Opens the mapping: reads StoreHouse's table of menu numbers.</summary>
		public void InitExport(ShExportWarningsMode warningsMode)
		{
			numbers = RmsStore.Read(d => d.StoreHouseNumbers.Select(n => new ShMenuNumber { ProductId = n.ProductId, Number = n.Number }).ToList());
		}

		/// <summary>
		/// Whether the server's menu numbers are unique; with autoCorrect each repeated number after
		/// the first is replaced by a new one above the highest.
		/// </summary>
		public bool TestBeforExportMenuToRms(bool autoCorrect)
		{
			Func<StoreData, List<Product>> repeated = d => d.Products.GroupBy(p => p.Number).SelectMany(g => g.Skip(1)).ToList();
			if (RmsStore.Read(repeated).Count == 0)
				return true;
			if (!autoCorrect)
				return false;
			return RmsStore.Change(d =>
			{
				int next = d.Products.Max(p => p.Number);
				repeated(d).ForEach(p => p.Number = ++next);
				return true;
			});
		}

		/// <summary>The server's menu numbers go into the mapping.</summary>
		public void ExportNumbersFromRms()
		{
			numbers = RmsStore.Read(d => d.Products.Select(p => new ShMenuNumber { ProductId = p.Id, Number = p.Number }).ToList());
		}

		/// <summary>The mapping's numbers go into the server's menu items.</summary>
		public void ImportNumbersToRms()
		{
			RmsStore.Change(d =>
			{
				foreach (var product in d.Products)
				{
					ShMenuNumber number = numbers.FirstOrDefault(n => n.ProductId == product.Id);
					if (number != null)
						product.Number = number.Number;
				}
			});
		}

		/// <summary>Closes the mapping: writes its table back.</summary>
		public void EndExport()
		{
			if (numbers != null)
				RmsStore.Change(d => d.StoreHouseNumbers = numbers);
		}
	}

	public static class ImportFromRKeeper
	{
		/// <summary>
		/// The organization's sessions of the database file
		/// (organization;yyyy-MM-dd;session;product;amount;sum;deleted), one session a day and number.
		/// </summary>
		public static List<ExternalCafeSession> LoadSales(string dbPath, string organizationId, bool includeDeleted, bool withSales)
		{
			var lines = File.ReadAllLines(dbPath)
				.Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
				.Select(l => l.Split(';'))
				.Where(f => f[0] == organizationId && (includeDeleted || f[6] != "1"));
			return lines.GroupBy(f => new { Day = DateTime.ParseExact(f[1], "yyyy-MM-dd", CultureInfo.InvariantCulture), Number = int.Parse(f[2]) })
				.Select(g => new ExternalCafeSession
				{
					Id = Guid.NewGuid(),
					DepartmentId = organizationId,
					SessionNumber = g.Key.Number,
					OperDay = g.Key.Day,
					DateTimeOpened = g.Key.Day,
					DateTimeClosed = g.Key.Day,
					Sales = withSales
						? g.Select(f => new ExternalSale { Product = f[3], Amount = decimal.Parse(f[4], CultureInfo.InvariantCulture), Sum = decimal.Parse(f[5], CultureInfo.InvariantCulture) }).ToList()
						: new List<ExternalSale>()
				}).ToList();
		}
	}
}
