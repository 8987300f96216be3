/*
 * Covers both directions around RKeeper. The sales worker reads the line-based database and writes
 * a sale file named by organization and day, which the next Upload sends. The chain-to-RKeeper
 * queue copies menu files into the RKeeper folder and keeps any it couldn't place for a later
 * call. The queue test builds its context and temporary folder by hand, without a Bench.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Framework.Common.Crypto;
using Brarovo.Framework.RmsServer;
using braratroWelveDexInterface;
using Xunit;

namespace Brarovo.Integration.Publisher.Tests
{
	/// <summary>Sales from the RKeeper database to the accounting system; and the RKeeper menu queue.</summary>
	public class RKeeperTests
	{
		[Fact]
		public void DatabaseSalesBecomeSaleFilesThatTheNextUploadSends()
		{
			using (var bench = new Bench(new StoreData { DepartmentId = "200" }))
			{
				var worker = bench.Publisher("rkeeper", typeof(RKeeperTo1CUploadPrepareWorker),
					"<rKeeperTo1CUploadPrepareWorkerSettings intermediateExportFolder='" + bench.At("sales") + "' />", "transport", false, "200");
				Directory.CreateDirectory(bench.At("sales"));
				// The file holds a comment line, a kept sale, a deleted sale (last field 1) and
				// another organization's sale. Only the first sale line belongs in the output.
				File.WriteAllLines(bench.At("sales.db"), new[]
				{
					"# organization;day;session;product;amount;sum;deleted",
					"200;2026-12-12;1;Tea;2;100;0", "200;2026-12-12;1;Cake;1;90;1", "300;2026-12-12;1;Juice;1;80;0"
				});
				bench.Start(worker);
				// The direct call works on the current organization, so it is set first.
				worker.CurrentOrganizationID = "200";
				((IRKeeperTo1CUploadPrepareWorker)worker.DataProcessor).UploadSales(bench.At("sales.db"));

				string sales = File.ReadAllText(bench.At("sales/200_20261212_sale.dat"));
				Assert.Contains("Tea", sales);
				Assert.DoesNotContain("Cake", sales);
				// The load leaves users unlocked. The check is repeated after the call that
				// throws, for the missing database.
				Assert.False(worker.UsersLocked);

				worker.Upload();
				Assert.Single(Directory.GetFiles(bench.At("transport"), "*IIKO_CH.xml"));
				// After the upload, the sale file sits only in sales/Processed, and the
				// intermediate folder holds nothing else.
				Assert.Equal(new[] { bench.At("sales/Processed/200_20261212_sale.dat") }, Directory.GetFiles(bench.At("sales"), "*", SearchOption.AllDirectories));

				Assert.Throws<FileNotFoundException>(() => ((IRKeeperTo1CUploadPrepareWorker)worker.DataProcessor).UploadSales(bench.At("missing.db")));
				Assert.False(worker.UsersLocked);
			}
		}

		[Fact]
		public void AFileThatCannotBePutIntoTheRKeeperFolderWaitsForTheNextCall()
		{
			string root = Path.Combine(Path.GetTempPath(), "brarovo-tests", Path.GetRandomFileName());
			Directory.CreateDirectory(root);
			var done = new List<RKeeperFromChainDataProcessingItem>();
			var queue = new RKeeperFromChainDataProcessingQueue(new RKeeperFromChainDataProcessingContext
			{
				AlarmRecipients = new List<string> { "cashier" }, Crypter = new CrypterBase("key"), OwnerTypeName = "test",
				TempFolder = Path.Combine(root, "temp"), RKeeperDir = Path.Combine(root, "rkeeper"), OnItemProcessed = (sender, item) => done.Add(item)
			}) { OverwriteExistingItems = true };
			// A plain file stands where the RKeeper folder should be, so every copy into that
			// folder fails.
			File.WriteAllText(Path.Combine(root, "rkeeper"), "a file where the folder should be");
			// The same name is queued twice with different text. With OverwriteExistingItems, only
			// the newer text is delivered later, and it is delivered as a single item.
			foreach (var text in new[] { "old", "new" })
			{
				File.WriteAllText(Path.Combine(root, "200_20261212_menu.dat"), text);
				queue.AddForProcessing(new List<FileItem> { FileItem.CreateFromFilePath(Path.Combine(root, "200_20261212_menu.dat")) });
			}
			Assert.Empty(done);

			File.Delete(Path.Combine(root, "rkeeper"));
			// An empty batch is enough to retry the waiting item once the folder can be created.
			queue.AddForProcessing(new List<FileItem>());

			Assert.Equal("200_20261212_menu.dat", Assert.Single(done).FileItem.FileName);
			Assert.Equal("new", File.ReadAllText(Path.Combine(root, "rkeeper", "200_20261212_menu.dat")));
			// The temporary copy is removed once the item has been delivered.
			Assert.Empty(Directory.GetFiles(Path.Combine(root, "temp")));
		}
	}
}
