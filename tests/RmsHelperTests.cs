/*
 * Checks that GetFiles with the sale masks picks for organization 100 only the dated sale and
 * sale-em files that carry its exact id. It also checks that MoveFilesToProcessed sends files to
 * Processed when its flag is true and to Unprocesed when it is false.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Brarovo.Integration.Publisher.Tests
{
	public class RmsHelperTests
	{
		[Fact]
		public void OnlyTheOrganizationsFittingFilesAreListedAndMovedAside()
		{
			string folder = Path.Combine(Path.GetTempPath(), "brarovo-tests", Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			foreach (var name in new[] { "100_20261212_sale.dat", "100_20261212_sale-em.dat", "200_20261212_sale.dat", "1000_20261212_sale.dat", "100_sale.dat", "100_20261212_time.dat" })
				File.WriteAllText(Path.Combine(folder, name), name);

			var files = RmsHelper.GetFiles(RmsHelper.SaleMasks, "100", folder);
			// The 1000_ file doesn't count as 100, and the undated file and the time file are left
			// out.
			Assert.Equal(new[] { "100_20261212_sale-em.dat", "100_20261212_sale.dat" }, files.Select(f => Path.GetFileName(f.Name)).OrderBy(n => n));

			RmsHelper.MoveFilesToProcessed(files.Take(1).ToList(), folder, true);
			RmsHelper.MoveFilesToProcessed(files.Skip(1).ToList(), folder, false);
			Assert.Single(Directory.GetFiles(Path.Combine(folder, "Processed")));
			Assert.Single(Directory.GetFiles(Path.Combine(folder, "Unprocesed")));
			// The four files that were not picked remain in the folder.
			Assert.Equal(4, Directory.GetFiles(folder).Length);
		}
	}
}
