/*
 * Tests the chain-side menu worker and the ChainHelper calls that work on the server store
 * directly. The worker builds menus from departments, products and the price list. It sends them
 * to the server's menu processor or to the RKeeper processor, depending on the department's cash
 * system. Store() seeds one listed department with one product priced from the start of the year.
 * The department's UnloadNow flag decides whether the export happens at once. The checks look at
 * the transport folder, the receiving folders and the store's synchronization records with their
 * SUCCESS, NODATA or FAILED status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.RmsServer;
using Brarovo.Framework.Xml;
using Xunit;

namespace Brarovo.Integration.Publisher.Tests
{
	/// <summary>The Chain side's menus and external sales.</summary>
	public class ChainTests
	{
		/// <summary>
		/// The settings carry the bench connection, so the worker reads its departments and prices
		/// from this bench's store.
		/// </summary>
		private static string Settings(Bench bench) => "<rmsTo1CUploadPrepareWorkerSettings>" + bench.Connection + "</rmsTo1CUploadPrepareWorkerSettings>";

		/// <summary>One department with a product priced for it since the start of the year.</summary>
		private static StoreData Store(string departmentId, CashSystem cashSystem, bool unloadNow)
		{
			// The store's own department is 100 whatever is passed. The departmentId argument only
			// names the listed department and its price entry.
			var store = new StoreData { DepartmentId = "100" };
			var product = new Product { Id = Guid.NewGuid(), Number = 1, Name = "Cappuccino" };
			store.Products.Add(product);
			store.Departments.Add(new Department { DepartmentId = departmentId, CashSystem = cashSystem, UnloadNow = unloadNow, UnloadTime = DateTime.Today });
			// The price applies from January 1 of the current year, so a menu built today picks up
			// 200.
			store.PriceList.Add(new PriceListItem { DepartmentId = departmentId, ProductId = product.Id, Price = 200, DateFrom = new DateTime(DateTime.Today.Year, 1, 1) });
			return store;
		}

		/// <summary>
		/// The name for today's menu file. The -em suffix marks the emergency form that an
		/// UnloadNow department's export produces, as the first two tests expect.
		/// </summary>
		private static string MenuFile(string departmentId, bool emergency) => departmentId + "_" + DateTime.Today.ToString("yyyyMMdd") + "_menu" + (emergency ? "-em" : "") + ".dat";

		[Fact]
		public void AMarkedDepartmentsMenuReachesRmsAndItsAnswerIsRecorded()
		{
			using (var bench = new Bench(Store("100", CashSystem.IIKORMS, true)))
			{
				var chain = bench.Publisher("chain", typeof(ChainToRmsUploaderPrepareWorkerMenu), Settings(bench), "transport", true, new string[0]);
				// The worker starts with no organizations and fills the list itself from the
				// marked department, which gives 100.
				chain.OrganizationIDs.Clear();
				var rms = bench.Publisher("rms", typeof(RmsFrom1CDownloaderDataProcessorMenu),
					"<rmsFrom1CDownloaderDataProcessorSettings>" + bench.Connection + "</rmsFrom1CDownloaderDataProcessorSettings>", "transport");
				bench.Start(chain, rms);
				Bench.Exchange(chain, rms);

				Assert.Equal(new[] { "100" }, chain.OrganizationIDs);
				var store = bench.Store();
				// The menu is imported with the department's price, and the UnloadNow mark is
				// cleared once it has been exported.
				Assert.Equal(200, Assert.Single(Assert.Single(store.ImportedMenus).Items).Price);
				Assert.False(store.Departments[0].UnloadNow);
				Assert.True(File.Exists(bench.At("rms-local/Processed/" + MenuFile("100", true))));
				// Two records reach SUCCESS, and exactly one of them carries an import date.
				Assert.Equal(2, store.Synchronizations.Count(s => s.Status == SynchroEntityStatus.SUCCESS));
				Assert.NotNull(store.Synchronizations.Single(s => s.ImportDate != null).ImportDate);
			}
		}

		[Fact]
		public void AnRKeeperDepartmentsMenuGoesToTheRKeeperFolder()
		{
			using (var bench = new Bench(Store("200", CashSystem.RKEEPER, true)))
			{
				var chain = bench.Publisher("chain", typeof(ChainToRmsUploaderPrepareWorkerMenu), Settings(bench), "transport", true, "200");
				var rkeeper = bench.Publisher("rkeeper", typeof(RKeeperFromChainDownloaderDataProcessorMenu),
					"<rKeeperFromChainDownloaderDataProcessorSettings alertRecipients='\\\\cashier' />", "transport", true, "200");
				bench.Start(chain, rkeeper);
				// Department 200 uses the RKEEPER cash system, so after Start the worker names the
				// RKeeper processor as its counterpart.
				Assert.Equal(typeof(RKeeperFromChainDownloaderDataProcessorMenu), chain.DataProcessor.RelatedDataProcessorType);
				Bench.Exchange(chain, rkeeper);

				Assert.Contains("Cappuccino", File.ReadAllText(bench.At("rkeeper-local/" + MenuFile("200", true))));
				// After the RKeeper side has downloaded the menu, nothing is left in transport.
				Assert.Empty(Directory.GetFiles(bench.At("transport")));
			}
		}

		[Fact]
		public void AScheduledExportRunsOnceADayAndOnlyAfterAChangedDocument()
		{
			var store = Store("100", CashSystem.IIKORMS, false);
			store.Departments.Add(new Department { DepartmentId = "300", UnloadNow = false, UnloadTime = DateTime.Today });
			// Department 100 is not marked for an immediate export but has a document changed
			// yesterday. Department 300 has no document at all.
			store.MenuDocuments.Add(new TreeMenuChangeDocument { DepartmentId = "100", Date = DateTime.Today.AddDays(-1), NullableDateModified = DateTime.Now.AddDays(-1) });
			using (var bench = new Bench(store))
			{
				var chain = bench.Publisher("chain", typeof(ChainToRmsUploaderPrepareWorkerMenu), Settings(bench), "transport", true, "100", "300");
				bench.Start(chain);
				Assert.Equal(typeof(RmsFrom1CDownloaderDataProcessorMenu), chain.DataProcessor.RelatedDataProcessorType);
				// The second upload on the same day adds nothing: the scheduled export runs once a
				// day. Department 300 is recorded as NODATA.
				chain.Upload();
				chain.Upload();

				Assert.Single(Directory.GetFiles(bench.At("transport")));
				var records = bench.Store().Synchronizations;
				Assert.Equal(SynchroEntityStatus.SUCCESS, records.Single(s => s.DepartmentId == "100").Status);
				Assert.Equal(SynchroEntityStatus.NODATA, records.Single(s => s.DepartmentId == "300").Status);
			}
		}

		[Fact]
		public void AFailedExportIsRecordedAsAFailedSynchronisation()
		{
			using (var bench = new Bench(Store("100", CashSystem.IIKORMS, true)))
			{
				var chain = bench.Publisher("chain", typeof(ChainToRmsUploaderPrepareWorkerMenu), Settings(bench), "transport");
				bench.Start(chain);
				// With the static crypter cleared, the upload can't produce a container. The test
				// expects transport to stay empty and a FAILED record to be written.
				XMLHelper.Crypter = null;
				chain.Upload();

				Assert.Empty(Directory.GetFiles(bench.At("transport")));
				Assert.Contains(bench.Store().Synchronizations, s => s.Status == SynchroEntityStatus.FAILED);
			}
		}

		[Fact]
		public void DocumentsAreListedWithinBothDates()
		{
			var store = Store("100", CashSystem.IIKORMS, false);
			store.MenuDocuments.Add(new TreeMenuChangeDocument { DepartmentId = "100", Date = DateTime.Today.AddDays(-5) });
			store.MenuDocuments.Add(new TreeMenuChangeDocument { DepartmentId = "100", Date = DateTime.Today.AddDays(-1) });
			using (var bench = new Bench(store))
			{
				// ChainHelper works through the connection that RmsHelper opens, so each direct
				// call is wrapped in connect and disconnect.
				RmsHelper.ConnectToRms(Connection(bench));
				try
				{
					// The window runs from ten days back to three days back. It holds the document
					// dated five days back; the one dated yesterday falls outside it.
					var documents = ChainHelper.ListAllDepartmentDocumentsByDate(DateTime.Today.AddDays(-10), DateTime.Today.AddDays(-3), ChainHelper.GetDepartmentForOrganizationId("100"));
					Assert.Equal(DateTime.Today.AddDays(-5), Assert.Single(documents).Date);
				}
				finally
				{
					RmsHelper.DisconnectFromRms();
				}
			}
		}

		[Fact]
		public void ExternalSalesAreImportedIntoTheServer()
		{
			using (var bench = new Bench(new StoreData { DepartmentId = "100" }))
			{
				RmsHelper.ConnectToRms(Connection(bench));
				try
				{
					// Session 7, which sells 7 units for 70, goes straight into ExternalSales
					// without any publisher.
					ChainHelper.ImportSales(new List<ExternalCafeSession> { Bench.Session(7, DateTime.Today, DateTime.Today, 0) });
				}
				finally
				{
					RmsHelper.DisconnectFromRms();
				}
				Assert.Equal(7, Assert.Single(bench.Store().ExternalSales).SessionNumber);
			}
		}

		private static RemoteResourceSettings Connection(Bench bench)
		{
			// Points directly at server.xml, rather than using the XML element that the
			// publishers' settings carry.
			return new RemoteResourceSettings { Address = bench.StorePath };
		}
	}
}
