// The publisher's part, played on this machine: loads the configuration, starts the publishers it
// describes and calls the plug-in. Paths in the configuration and in the arguments are relative to
// the configuration's folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using Brarovo.Framework.Common.Crypto;
using Brarovo.Framework.RmsServer;
using Brarovo.StoreHouseInterface;
using Brarovo.Integration.Publisher;

namespace Brarovo.Integration.Example
{
	/// <summary>
	/// Command-line driver for the publishers of one configuration. Main loads them all, then does
	/// one of three things: runs a full cycle, closes a session in the shared server store with
	/// every publisher running, or starts only the named publisher, runs one command on its data
	/// processor and stops it.
	/// </summary>
	public static class Program
	{
		private const string USAGE = @"usage: example CONFIG COMMAND [ARGUMENTS]
  cycle                                start every publisher, upload, deliver, return the responses, stop
  sessions PUBLISHER                   list the server's sessions
  export PUBLISHER file|upload NUMBER...  export the chosen sessions into a file, or upload them
  export-from PUBLISHER yyyy-MM-dd     export again from the date
  upload-now PUBLISHER                 upload the sales now
  export-numbers PUBLISHER             the server's menu numbers into the StoreHouse mapping
  import-numbers PUBLISHER             the mapping's menu numbers into the server
  rkeeper PUBLISHER DATABASE           write the RKeeper database's sales as sale files
  import-sales PUBLISHER DATABASE ORGANIZATION  import the organization's RKeeper sales into the server
  close-session NUMBER                 close a session in the server store, publishers running
  seal PUBLISHER PLAIN CONTAINER       write a plain file as a container with the publisher's key";

		public static int Main(string[] args)
		{
			// Without both a configuration and a command there is nothing to run, so the usage
			// text is printed and exit code 1 returned.
			if (args.Length < 2)
			{
				Console.WriteLine(USAGE);
				return 1;
			}
			// Only warnings and errors from log4net reach the console. The publishers' own Report
			// lines are written with Console.WriteLine, so this threshold does not filter them.
			var appender = new ConsoleAppender { Layout = new PatternLayout("%level %logger - %message%newline"), Threshold = Level.Warn };
			// log4net applies the layout and threshold set above only once ActivateOptions is
			// called, so this must come before Configure.
			appender.ActivateOptions();
			BasicConfigurator.Configure(appender);

			// Load also sets the current directory to the configuration's folder, so every
			// relative path argument read below resolves from there.
			List<PublisherService> publishers = PublisherService.Load(args[0]);
			string command = args[1];
			if (command == "cycle")
			{
				PublisherService.RunCycle(publishers);
				return 0;
			}
			if (command == "close-session")
			{
				// Every publisher is started before the store is changed, so each has initialized
				// its processor first. They are stopped again afterwards.
				publishers.ForEach(p => p.Start());
				RmsStore.CloseSession(int.Parse(args[2]));
				Console.WriteLine("closed session " + args[2]);
				publishers.ForEach(p => p.Stop());
				return 0;
			}

			// Find uses Single, so a name that matches no publisher, or more than one, throws.
			// Every command below needs a publisher name in args[2].
			PublisherService publisher = PublisherService.Find(publishers, args[2]);
			// Sealing needs no started publisher, only its crypter.
			if (command == "seal")
			{
				string error;
				// The container's folder is created first, so a target path under a new folder can
				// still be written.
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[4])));
				// The container gets Program as owner type and no extra metadata. A failure comes
				// back as false with a description, which is raised here as an exception.
				if (!CryptoContainerHelper.WriteContainer(publisher.Crypter, File.ReadAllBytes(args[3]), out error, args[4], typeof(Program), null))
					throw new Exception(error);
				Console.WriteLine("sealed " + args[4]);
				return 0;
			}

			publisher.Start();
			try
			{
				// The rkeeper and import-sales commands do not use this reference. All the other
				// commands need the hosted processor to be an RMS upload worker.
				var rms = publisher.DataProcessor as IRmsTo1CUploadPrepareWorkerBase;
				switch (command)
				{
					case "sessions":
						foreach (var session in rms.GetAllSessions())
							Console.WriteLine("{0} number {1}, operational day {2:yyyy-MM-dd}, closed {3}", session.Id, session.Session.SessionNumber, session.Session.OperDay, session.Session.DateTimeClosed);
						break;
					case "export":
						// Every argument after the mode is a session number. For example, "export
						// P file 3 7" picks the sessions whose SessionNumber is 3 or 7, and a
						// number that matches no session is skipped.
						var numbers = args.Skip(4).Select(int.Parse).ToList();
						Dictionary<string, byte[]> data;
						// The upload flag is true only for the word "upload"; "file" or any other
						// word gives false.
						rms.DoExportDirect(rms.GetAllSessions().Where(s => numbers.Contains(s.Session.SessionNumber)).ToList(), true, out data, args[3] == "upload");
						// Each entry maps a file path to its bytes. A relative path is written
						// under the configuration's folder.
						foreach (var file in data)
						{
							File.WriteAllBytes(file.Key, file.Value);
							Console.WriteLine("written " + file.Key);
						}
						break;
					case "export-from":
						// The date must match yyyy-MM-dd exactly in the invariant culture, so a
						// month or day without its leading zero fails to parse.
						Console.WriteLine("revision " + rms.UpdateExportConfig(DateTime.ParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture)));
						break;
					case "upload-now":
						rms.UploadSalesNow();
						break;
					case "export-numbers":
						rms.ExportNumbers();
						break;
					case "import-numbers":
						rms.ImportNumbers();
						break;
					case "rkeeper":
						((IRKeeperTo1CUploadPrepareWorker)publisher.DataProcessor).UploadSales(args[3]);
						break;
					case "import-sales":
						// args[3] is the RKeeper database and args[4] the organization. The
						// publisher's processor takes no part, although the publisher is still
						// started and stopped around the import.
						ChainHelper.ImportSales(ImportFromRKeeper.LoadSales(args[3], args[4], false, true));
						break;
					// An unknown command still passes through the finally block, so the started
					// publisher is stopped before 1 is returned.
					default:
						Console.WriteLine(USAGE);
						return 1;
				}
				Console.WriteLine(command + " done");
			}
			finally
			{
				// The publisher is stopped whether the command succeeds, throws or is unknown.
				publisher.Stop();
			}
			return 0;
		}
	}
}
