/*
 * Tests the server-to-accounting sales and timesheet workers paired with their accounting-side
 * processors over a shared transport folder. The sender keeps two revisions in its
 * per-organization state: the last one it processed and the last one the peer confirmed. The
 * receiver records the last revision it accepted. Store() seeds revision 3 with two closed
 * sessions and one session open since this morning, so closing session 3 is the usual trigger and
 * brings the revision to 4. Further tests cover exports of chosen sessions, rewinding to a date,
 * the StoreHouse number mapping and error reporting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto;
using Brarovo.Framework.RmsServer;
using Remote.Utils;
using StoreHouse;
using Xunit;

namespace Brarovo.Integration.Publisher.Tests
{
	/// <summary>Sales and attendance from the server to the accounting system.</summary>
	public class RmsToAccountingTests
	{
		/// <summary>
		/// The date part of file names. For example, Day(-2) is two days before today as yyyyMMdd.
		/// </summary>
		private static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyyMMdd");

		/// <summary>
		/// The bool is written as True or False. With True, importing numbers repairs repeated
		/// numbers instead of failing.
		/// </summary>
		private static string Sender(Bench bench, bool autoCorrectIds = false) =>
			"<rmsTo1CUploadPrepareWorkerSettings autoCorrectIds='" + autoCorrectIds + "'>" + bench.Connection + "</rmsTo1CUploadPrepareWorkerSettings>";

		private static (PublisherService, PublisherService) Pair(Bench bench, Type sender, Type receiver, bool duplex = true, bool crypt = false)
		{
			// cryptOnPublish decides whether the receiver keeps delivered files as containers; the
			// attendance test reads its file back as one.
			return (bench.Publisher("sender", sender, Sender(bench), "transport", duplex),
				bench.Publisher("receiver", receiver, "<_1CFromRmsDownloaderDataProcessorSettings cryptOnPublish='" + crypt + "' />", "transport", duplex));
		}

		/// <summary>Two sessions closed two and three days ago, one open since this morning.</summary>
		private static StoreData Store(string departmentId = "100")
		{
			var store = new StoreData { DepartmentId = departmentId, Revision = 3 };
			store.Sessions.Add(Bench.Session(1, DateTime.Today.AddDays(-3), DateTime.Today.AddDays(-3).AddHours(20), 1));
			store.Sessions.Add(Bench.Session(2, DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-2).AddHours(20), 2));
			store.Sessions.Add(Bench.Session(3, DateTime.Today.AddHours(8), null, 3));
			return store;
		}

		/// <summary>
		/// Counts sales containers waiting in transport, matched by their name suffix.
		/// </summary>
		private static int Containers(Bench bench, string name = "BRARATRO_CH_SL.xml") => Directory.GetFiles(bench.At("transport"), "*" + name).Length;

		[Fact]
		public void AClosedShiftExportsItsSalesAtOnceAndTheAnswerConfirmsTheRevision()
		{
			using (var bench = new Bench(Store()))
			{
				var (sender, receiver) = Pair(bench, typeof(RmsTo1CUploadPrepareWorkerSales), typeof(_1CFromRmsDownloaderDataProcessorSales));
				bench.Start(sender, receiver);
				Bench.Exchange(sender, receiver);
				// Session 3 is still open, and the closed sessions lie at or before the starting
				// revision, so nothing is exported.
				Assert.Equal(0, Containers(bench));

				// Closing session 3 makes the sender upload at once, without waiting for a call to
				// Upload.
				RmsStore.CloseSession(3);
				Assert.Equal(1, Containers(bench));
				Bench.Exchange(sender, receiver);

				// The first export starts at the revision current at the start: only session 3.
				Assert.Equal(new[] { "100_" + Day(0) + "_sale.dat" }, Directory.GetFiles(bench.At("receiver-local")).Select(Path.GetFileName));
				// The file carries export number 1, not shift number 3.
				Assert.Contains("<ExportSessionNumber>1</ExportSessionNumber>", File.ReadAllText(bench.At("receiver-local/100_" + Day(0) + "_sale.dat")));
				var state = Bench.State<RmsTo1CUploadPrepareWorkerBaseLocalState>(sender);
				// The close raised the revision from 3 to 4. The receiver's answer brings the
				// sender's confirmed revision and the receiver's accepted revision up to 4 as
				// well.
				Assert.Equal(4, state.LastProcessedRevision);
				Assert.Equal(4, state.LastAcceptedByPeerRevision);
				Assert.Equal(4, Bench.State<_1CFromRmsDownloaderDataProcessorLocalState>(receiver).LastAcceptedRevision);
				Assert.True(bench.Store().Events.Count(e => e.Type == "exportedToKUTZUP" && e.Ok) >= 3);
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void TheNextExportWaitsForTheConfirmationOnlyWithADuplexConnection(bool duplex)
		{
			var store = Store();
			// Adds a second open session and sets the store to revision 4, so two closes follow
			// one after the other.
			store.Sessions.Add(Bench.Session(4, DateTime.Today.AddHours(9), null, 4));
			store.Revision = 4;
			using (var bench = new Bench(store))
			{
				var (sender, receiver) = Pair(bench, typeof(RmsTo1CUploadPrepareWorkerSales), typeof(_1CFromRmsDownloaderDataProcessorSales), duplex);
				bench.Start(sender, receiver);
				RmsStore.CloseSession(3);
				RmsStore.CloseSession(4);
				// With duplex, the second close waits for the first export to be confirmed, so one
				// container is in transport; without duplex, both go at once.
				Assert.Equal(duplex ? 1 : 2, Containers(bench));

				Bench.Exchange(sender, receiver);
				sender.Upload();
				// Once the answer has arrived, the duplex sender's next Upload sends the held
				// export. Without duplex, both containers were already downloaded, so transport is
				// empty.
				Assert.Equal(duplex ? 1 : 0, Containers(bench));
			}
		}

		[Fact]
		public void AttendanceAfterTheLastRevisionGoesOutNumbered()
		{
			var store = new StoreData { DepartmentId = "100", Revision = 2 };
			store.Attendances.Add(new ExternalAttendance { Employee = "Anna", Date = DateTime.Today.AddDays(-2), Hours = 8, Revision = 1 });
			store.Attendances.Add(new ExternalAttendance { Employee = "Ivan", Date = DateTime.Today.AddDays(-1), Hours = 6, Revision = 2 });
			using (var bench = new Bench(store))
			{
				var (sender, receiver) = Pair(bench, typeof(RmsTo1CUploadPrepareWorkerTimeSheet), typeof(_1CFromRmsDownloaderDataProcessorTimeSheet), crypt: true);
				var state = Bench.State<RmsTo1CUploadPrepareWorkerBaseLocalState>(sender);
				// Attendance is stored at revisions 1 and 2. Setting both sender revisions to 1
				// before Start leaves only the revision 2 record to export.
				state.LastProcessedRevision = state.LastAcceptedByPeerRevision = 1;
				bench.Start(sender, receiver);
				Bench.Exchange(sender, receiver);

				CryptoContainerInfo info;
				string error;
				// With cryptOnPublish the delivered time file is a container, so it is read and
				// then decrypted with the receiver's crypter.
				Assert.True(CryptoContainerHelper.ReadContainer(bench.At("receiver-local/100_" + Day(0) + "_time.dat"), out info, out error));
				string timeSheet = Encoding.UTF8.GetString(receiver.Crypter.DecryptData(info.Data));
				Assert.Contains("Ivan", timeSheet);
				Assert.DoesNotContain("Anna", timeSheet);
				// Rows in the time sheet are numbered from 1.
				Assert.Contains("<Number>1</Number>", timeSheet);
				// The confirmation brings the sender up to revision 2.
				Assert.Equal(2, Bench.State<RmsTo1CUploadPrepareWorkerBaseLocalState>(sender).LastAcceptedByPeerRevision);
			}
		}

		[Fact]
		public void ChosenSessionsAreExportedDirectlyAndNothingChosenIsAnError()
		{
			using (var bench = new Bench(Store()))
			{
				var (sender, receiver) = Pair(bench, typeof(RmsTo1CUploadPrepareWorkerSales), typeof(_1CFromRmsDownloaderDataProcessorSales));
				bench.Start(sender, receiver);
				var worker = (IRmsTo1CUploadPrepareWorkerBase)sender.DataProcessor;

				var sessions = worker.GetAllSessions();
				// All three sessions are listed, with the open session 3 first.
				Assert.Equal(new[] { 3, 1, 2 }, sessions.Select(s => s.Session.SessionNumber));
				Dictionary<string, byte[]> data;
				// With the last argument false, nothing is uploaded, and the export comes back as
				// a single data entry.
				worker.DoExportDirect(sessions.Where(s => s.Session.SessionNumber == 2).ToList(), true, out data, false);
				var container = Assert.Single(data);
				File.WriteAllBytes(bench.At("direct.xml"), container.Value);
				CryptoContainerInfo info;
				string error;
				Assert.True(CryptoContainerHelper.ReadContainer(bench.At("direct.xml"), out info, out error));
				// Decrypted with the sender's crypter, the payload is a zip of sale files. Here it
				// holds only the file for session 2's day.
				Zip1251.ExtractZipFile(sender.Crypter.DecryptData(info.Data), bench.At("direct"));
				Assert.Equal(new[] { "100_" + Day(-2) + "_sale.dat" }, Directory.GetFiles(bench.At("direct")).Select(Path.GetFileName));

				// An empty selection throws a BrarovoException with a fixed message.
				var nothing = Assert.Throws<BrarovoException>(() => worker.DoExportDirect(new List<CafeSessionExt>(), true, out data, false));
				Assert.Equal("Нет данных для экспорта.", nothing.Message);

				// Uploaded, it carries no revision: the receiver publishes the files but confirms nothing.
				worker.DoExportDirect(sessions.Where(s => s.Session.SessionNumber == 1).ToList(), true, out data, true);
				Bench.Exchange(sender, receiver);
				Assert.True(File.Exists(bench.At("receiver-local/100_" + Day(-3) + "_sale.dat")));
				// LastAcceptedRevision stays at its starting 0.
				Assert.Equal(0, Bench.State<_1CFromRmsDownloaderDataProcessorLocalState>(receiver).LastAcceptedRevision);
				Assert.Empty(Directory.GetFiles(bench.At("transport"), "*.response"));
			}
		}

		[Fact]
		public void ExportAgainFromADateRewindsBothRevisionsAndUploadsAtOnce()
		{
			using (var bench = new Bench(Store()))
			{
				var (sender, receiver) = Pair(bench, typeof(RmsTo1CUploadPrepareWorkerSales), typeof(_1CFromRmsDownloaderDataProcessorSales));
				bench.Start(sender, receiver);

				// Rewinding to two days back returns 1 and uploads one container at once. Session
				// 1 is before that date and session 3 is still open.
				Assert.Equal(1, ((IRmsTo1CUploadPrepareWorkerBase)sender.DataProcessor).UpdateExportConfig(DateTime.Today.AddDays(-2)));
				Assert.Equal(1, Containers(bench));
				Bench.Exchange(sender, receiver);

				Assert.Equal(new[] { "100_" + Day(-2) + "_sale.dat" }, Directory.GetFiles(bench.At("receiver-local")).Select(Path.GetFileName));
				// The receiver's answer sets the confirmed revision to the store's 3.
				Assert.Equal(3, Bench.State<RmsTo1CUploadPrepareWorkerBaseLocalState>(sender).LastAcceptedByPeerRevision);
			}
		}

		[Fact]
		public void ManualExportsWorkBeforeAnyScheduledUpload()
		{
			using (var bench = new Bench(Store()))
			{
				var (sender, receiver) = Pair(bench, typeof(RmsTo1CUploadPrepareWorkerSales), typeof(_1CFromRmsDownloaderDataProcessorSales));
				sender.OrganizationIDs.Clear();
				bench.Start(sender, receiver);
				// The organization is added only after Start and then made current, so manual
				// exports are shown to work before any scheduled upload has handled it.
				sender.OrganizationIDs.Add("100");
				sender.CurrentOrganizationID = "100";
				var worker = (IRmsTo1CUploadPrepareWorkerBase)sender.DataProcessor;

				Dictionary<string, byte[]> data;
				worker.DoExportDirect(worker.GetAllSessions().Where(s => s.Session.SessionNumber == 2).ToList(), true, out data, false);
				Assert.Single(data);
				Assert.Equal(1, worker.UpdateExportConfig(DateTime.Today.AddDays(-2)));
				Assert.Equal(1, Containers(bench));
			}
		}

		[Fact]
		public void AFileThatCannotBeDeliveredIsNotConfirmed()
		{
			using (var bench = new Bench(Store()))
			{
				var (sender, receiver) = Pair(bench, typeof(RmsTo1CUploadPrepareWorkerSales), typeof(_1CFromRmsDownloaderDataProcessorSales));
				bench.Start(sender, receiver);
				// A folder occupying the sale file's name stops the receiver from writing that
				// file.
				Directory.CreateDirectory(bench.At("receiver-local/100_" + Day(0) + "_sale.dat"));
				RmsStore.CloseSession(3);
				Bench.Exchange(sender, receiver);

				Assert.Equal(0, Bench.State<_1CFromRmsDownloaderDataProcessorLocalState>(receiver).LastAcceptedRevision);
				// Nothing is confirmed: the receiver stays at 0 and the sender stays at the
				// starting revision 3.
				Assert.Equal(3, Bench.State<RmsTo1CUploadPrepareWorkerBaseLocalState>(sender).LastAcceptedByPeerRevision);
			}
		}

		[Fact]
		public void MenuNumbersGoIntoTheMappingAndBackUniqueOrNotAtAll()
		{
			var store = new StoreData { DepartmentId = "100" };
			var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
			for (int i = 0; i < 3; i++)
			{
				store.Products.Add(new Product { Id = ids[i], Number = i + 1, Name = "P" + i });
				// Products are numbered 1, 2 and 3, while the mapping holds 7, 8 and 8, so the
				// third product repeats 8.
				store.StoreHouseNumbers.Add(new ShMenuNumber { ProductId = ids[i], Number = i == 2 ? 8 : 7 + i });
			}
			using (var bench = new Bench(store))
			{
				var strict = bench.Publisher("strict", typeof(RmsTo1CUploadPrepareWorkerSales), Sender(bench), "transport");
				bench.Start(strict);
				// Without autoCorrectIds, the repeated number makes ImportNumbers throw.
				Assert.Throws<BrarovoException>(() => ((IRmsTo1CUploadPrepareWorkerBase)strict.DataProcessor).ImportNumbers());
				bench.Stop(strict);

				var sender = bench.Publisher("sender", typeof(RmsTo1CUploadPrepareWorkerSales), Sender(bench, true), "transport");
				bench.Start(sender);
				((IRmsTo1CUploadPrepareWorkerBase)sender.DataProcessor).ImportNumbers();
				// With autoCorrectIds, the mapping's numbers are imported as 7, 8 and 8, and the
				// repeated one becomes one above the highest number: 8 + 1 = 9.
				Assert.Equal(new[] { 7, 8, 9 }, bench.Store().Products.Select(p => p.Number));

				RmsStore.Change(d => d.Products[0].Number = 1);
				((IRmsTo1CUploadPrepareWorkerBase)sender.DataProcessor).ExportNumbers();
				// Exporting copies the products' current numbers into the mapping, so the first
				// product's changed 1 replaces 7.
				Assert.Equal(new[] { 1, 8, 9 }, bench.Store().StoreHouseNumbers.Select(n => n.Number));
			}
		}

		[Fact]
		public void AnErrorGoesToTheServerOnceInHalfAnHourAndToTheClients()
		{
			// The store's department 999 differs from the publisher's organization 100, so the
			// upload fails.
			using (var bench = new Bench(Store("999")))
			{
				var sender = bench.Publisher("sender", typeof(RmsTo1CUploadPrepareWorkerSales), Sender(bench), "transport");
				bench.Start(sender);
				sender.Upload();

				const string message = "Rms department Id (999) not equals current organization Id (100)";
				var error = Assert.Single(bench.Store().Events);
				Assert.False(error.Ok);
				Assert.Equal(message, error.Message);
				// The failure is stored as a single event that is not Ok. The same message,
				// prefixed with ERROR:, goes to the clients, and no container is written.
				Assert.Contains("ERROR: " + message, NotificationHelper.Sent);
				Assert.Equal(0, Containers(bench));
			}
		}
	}
}
