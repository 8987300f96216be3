/*
 * Drives pairs of publishers through a temporary Bench and checks where each file ends up and what
 * the server store holds. The sender's worker takes accounting-side files from its export folder,
 * and the receiver's processor loads them into the store. Each test seals or writes files named
 * 100_yyyyMMdd_kind.dat into export, starts both publishers and runs one or more Exchange rounds.
 * It then reads the store back and lists the Processed and Unprocesed folders, or the receiver's
 * local folder where a file waits. Dates are counted from today, so the receiver's date and age
 * rules can be tested without a fixed calendar.
 */
using System;
using System.IO;
using System.Linq;
using Brarovo.Framework.RmsServer;
using Xunit;

namespace Brarovo.Integration.Publisher.Tests
{
	/// <summary>Menus, staff and other files from the accounting system into the server.</summary>
	public class AccountingToRmsTests
	{
		private const string MENU = "<Menu><Items><MenuItem Number='1' Name='Cappuccino' Price='200' /></Items></Menu>";

		/// <summary>
		/// Gives department 100's file name dated a number of days from today. For example,
		/// Name(-1, "menu") is 100_, then yesterday as yyyyMMdd, then _menu.dat. Negative days give
		/// past files and positive days give future files, which the receiver treats differently.
		/// </summary>
		private static string Name(int days, string kind) => "100_" + DateTime.Today.AddDays(days).ToString("yyyyMMdd") + "_" + kind + ".dat";

		/// <summary>
		/// Points the sender's worker at the bench's export folder, which is where the tests drop
		/// their files.
		/// </summary>
		private static string Sender(Bench bench) => "<_1CToRmsUploadPrepareWorkerSettings exportFolder='" + bench.At("export") + "' />";

		/// <summary>
		/// The receiver's settings carry the bench connection, so imports land in the same
		/// server.xml that Store() reads back.
		/// </summary>
		private static string Receiver(Bench bench) => "<rmsFrom1CDownloaderDataProcessorSettings>" + bench.Connection + "</rmsFrom1CDownloaderDataProcessorSettings>";

		private static (PublisherService, PublisherService) Pair(Bench bench, Type sender, Type receiver)
		{
			// Both publishers share one transport folder, so what the sender uploads is what the
			// receiver downloads. Each also gets its own home folder and a name-local folder.
			return (bench.Publisher("sender", sender, Sender(bench), "transport"), bench.Publisher("receiver", receiver, Receiver(bench), "transport"));
		}

		[Fact]
		public void MenuContainersGoIntoTheServerAndToProcessed()
		{
			using (var bench = new Bench(new StoreData { DepartmentId = "100" }))
			{
				var (sender, receiver) = Pair(bench, typeof(_1CToRmsUploadPrepareWorkerMenu), typeof(RmsFrom1CDownloaderDataProcessorMenu));
				// A sealed container dated yesterday. It is the only file in this round.
				Bench.Seal(sender, MENU, bench.At("export/" + Name(-1, "menu")));
				bench.Start(sender, receiver);
				Bench.Exchange(sender, receiver);

				// The sender moves what it uploaded into export/Processed. The receiver moves its
				// copy into receiver-local/Processed once it has imported it.
				Assert.True(File.Exists(bench.At("export/Processed/" + Name(-1, "menu"))));
				Assert.True(File.Exists(bench.At("receiver-local/Processed/" + Name(-1, "menu"))));
				var menu = Assert.Single(bench.Store().ImportedMenus);
				// The menu holds no date of its own, so the imported date comes from the yyyyMMdd
				// part of the file name.
				Assert.Equal(DateTime.Today.AddDays(-1), menu.Date);
				Assert.Equal("Cappuccino", Assert.Single(menu.Items).Name);
			}
		}

		[Fact]
		public void StaffGoesIntoTheServerFromPlainFilesAndContainers()
		{
			using (var bench = new Bench(new StoreData { DepartmentId = "100" }))
			{
				var (sender, receiver) = Pair(bench, typeof(_1CToRmsUploadPrepareWorkerStaff), typeof(RmsFrom1CDownloaderDataProcessorStaff));
				Directory.CreateDirectory(bench.At("export"));
				// A plain, unsealed staff file is written beside a sealed one, so the sender has
				// to pass on both forms.
				File.WriteAllText(bench.At("export/" + Name(-2, "staff")), "<Staff><Employees><Employee Code='1' Name='Anna' /></Employees></Staff>");
				Bench.Seal(sender, "<Staff><Employees><Employee Code='2' Name='Ivan' /></Employees></Staff>", bench.At("export/" + Name(-1, "staff")));
				bench.Start(sender, receiver);
				Bench.Exchange(sender, receiver);

				// Both files are processed, yet the store ends with only the employee from the
				// file dated yesterday. The staff from the older file are not kept alongside it.
				Assert.Equal(2, Directory.GetFiles(bench.At("receiver-local/Processed")).Length);
				Assert.Equal("Ivan", Assert.Single(bench.Store().Employees).Name);
			}
		}

		[Fact]
		public void AnnouncementsAndIncentivesGoUnpackedAndABrokenOneIsSetAside()
		{
			using (var bench = new Bench(new StoreData { DepartmentId = "100" }))
			{
				// The menu worker and menu processor also carry the announcement and incentive
				// kinds.
				var (sender, receiver) = Pair(bench, typeof(_1CToRmsUploadPrepareWorkerMenu), typeof(RmsFrom1CDownloaderDataProcessorMenu));
				Bench.Seal(sender, "<AnnouncementList><ImportType>ADD</ImportType><Items><AnnouncementItem Text='Winter menu' From='2026-12-01T00:00:00' To='2026-12-31T00:00:00' /></Items></AnnouncementList>",
					bench.At("export/" + Name(0, "announcement")));
				// This container is validly sealed, but its content can't be read as incentive
				// data.
				Bench.Seal(sender, "not an incentive", bench.At("export/" + Name(0, "incentive")));
				// This file is named for department 200, which is outside the sender's
				// organization list of 100 only.
				Bench.Seal(sender, MENU, bench.At("export/200_" + DateTime.Today.ToString("yyyyMMdd") + "_announcement.dat"));
				bench.Start(sender, receiver);
				Bench.Exchange(sender, receiver);

				// Only department 100's two files leave export for Processed; the file for
				// department 200 stays where it was.
				Assert.Equal(new[] { Name(0, "announcement"), Name(0, "incentive") }, Directory.GetFiles(bench.At("export/Processed")).Select(Path.GetFileName).OrderBy(n => n));
				Assert.Equal("Winter menu", Assert.Single(bench.Store().Announcements).Text);
				// The broken incentive still crosses the transport, but the receiver sets it aside
				// in Unprocesed and stores no program.
				Assert.True(File.Exists(bench.At("receiver-local/Unprocesed/" + Name(0, "incentive"))));
				Assert.Empty(bench.Store().IncentivePrograms);
			}
		}

		[Fact]
		public void ReceiverImportsOnlyTheFilesItsRulesLetIn()
		{
			using (var bench = new Bench(new StoreData { DepartmentId = "100" }))
			{
				var (sender, receiver) = Pair(bench, typeof(_1CToRmsUploadPrepareWorkerMenu), typeof(RmsFrom1CDownloaderDataProcessorMenu));
				// Five sealed menus are written: emergency (-em) files dated five and three days
				// back, and normal files dated three days back, yesterday and tomorrow.
				foreach (var name in new[] { Name(-5, "menu-em"), Name(-3, "menu-em"), Name(-3, "menu"), Name(-1, "menu"), Name(1, "menu") })
					Bench.Seal(sender, MENU, bench.At("export/" + name));
				// The write times of these two files are pushed two days back, so they count as
				// old. The -5 emergency file is dated earlier by name but is fresh by write time.
				File.SetLastWriteTime(bench.At("export/" + Name(-3, "menu-em")), DateTime.Now.AddDays(-2));
				File.SetLastWriteTime(bench.At("export/" + Name(-3, "menu")), DateTime.Now.AddDays(-2));
				bench.Start(sender, receiver);
				// After this round the last processed day is yesterday. The file dated two days
				// back, sealed next, falls on or before that day.
				Bench.Exchange(sender, receiver);
				Bench.Seal(sender, MENU, bench.At("export/" + Name(-2, "menu")));
				Bench.Exchange(sender, receiver);

				// An emergency file is imported unless over a day old, whatever its date.
				Assert.Equal(new[] { Name(-5, "menu-em"), Name(-1, "menu") }, Directory.GetFiles(bench.At("receiver-local/Processed")).Select(Path.GetFileName).OrderBy(n => n));
				// Old files, and one dated on or before the last processed day, are set aside with an event.
				var aside = new[] { Name(-3, "menu-em"), Name(-3, "menu"), Name(-2, "menu") };
				Assert.Equal(aside.OrderBy(n => n), Directory.GetFiles(bench.At("receiver-local/Unprocesed")).Select(Path.GetFileName).OrderBy(n => n));
				// Each set-aside file leaves an importMenu event that carries its file name.
				Assert.Equal(aside.OrderBy(n => n), bench.Store().Events.Where(e => e.Type == "importMenu").Select(e => e.SourceFileName).OrderBy(n => n));
				// A future file waits.
				Assert.True(File.Exists(bench.At("receiver-local/" + Name(1, "menu"))));
				// The receiver's state for organization 100 records yesterday, the latest normal
				// file it imported.
				Assert.Equal(DateTime.Today.AddDays(-1), Bench.State<RmsFrom1CDownloaderDataProcessorLocalState>(receiver).LastOperationalDayDate);
			}
		}

		[Fact]
		public void AFileAfterAnOpenShiftWaitsUntilTheShiftCloses()
		{
			// The store is at revision 1, with session 1 opened yesterday at 08:00 and never
			// closed.
			var store = new StoreData { DepartmentId = "100", Revision = 1 };
			store.Sessions.Add(Bench.Session(1, DateTime.Today.AddDays(-1).AddHours(8), null, 1));
			using (var bench = new Bench(store))
			{
				var (sender, receiver) = Pair(bench, typeof(_1CToRmsUploadPrepareWorkerMenu), typeof(RmsFrom1CDownloaderDataProcessorMenu));
				Bench.Seal(sender, MENU, bench.At("export/" + Name(0, "menu")));
				bench.Start(sender, receiver);
				Bench.Exchange(sender, receiver);
				// Today's menu is delivered but held in the receiver's local folder while the
				// shift is open.
				Assert.True(File.Exists(bench.At("receiver-local/" + Name(0, "menu"))));
				Assert.Empty(bench.Store().ImportedMenus);

				// Closing the session in the store is enough to import the held file; no further
				// Exchange is needed.
				RmsStore.CloseSession(1);

				Assert.True(File.Exists(bench.At("receiver-local/Processed/" + Name(0, "menu"))));
				Assert.Single(bench.Store().ImportedMenus);
			}
		}
	}
}
