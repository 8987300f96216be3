/*
 * Keeps a separate history of exports: a dedicated log file and a folder holding a copy of every
 * exported file. Init must run first, because it sets both the logger and the save path that the
 * logging methods use; CheckForExport calls it on each export cycle. Init picks a base folder,
 * builds its own log4net repository with a single file appender, and points the history folder
 * under that same base. The copy and session methods catch their own failures and write them to
 * both logs, so a history problem never stops an export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository;

using Brarovo.Common.Extensions;
using Brarovo.Integration.Publisher;

namespace Brarovo.Integration.Publisher
{
	public class RmsTo1CHistory
	{
		/// <summary>
		/// General logger for the class, used alongside the history log when copying or session
		/// logging fails.
		/// </summary>
		private static readonly ILog LOG = LogManager.GetLogger(typeof(RmsTo1CHistory));

		/// <summary>
		/// Set only by Init, so the Log methods throw if Init has not run.
		/// </summary>
		private static ILog historyLog;
		/// <summary>
		/// Set only by Init and also used as the "already initialized" flag.
		/// </summary>
		private static string historySavePath;

		private RmsTo1CHistory()
		{
		}

		/// <summary>
		/// Runs once per process, because later calls return early once historySavePath is set.
		/// With tmpPath "C:\pub\temp\abc12" the base folder is "C:\pub\temp", so the log file and
		/// the ExportHistory folder both sit beside the per-run temp folders rather than inside one
		/// that gets deleted. With no tmpPath, the folder of the executing assembly is used.
		/// </summary>
		public static void Init(string tmpPath)
		{
			if (historySavePath != null)
			{
				return;
			}

			string path;
			if (string.IsNullOrEmpty(tmpPath))
			{
				path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
			}
			else
			{
				DirectoryInfo info = new DirectoryInfo(tmpPath);
				path = info.Parent.FullName;
			}

			FileAppender fileAppender = new FileAppender();
			fileAppender.File = Path.Combine(path, "rmsTo1CHistory.log");
			// MinimalLock opens the file only for each write, so other processes can read the
			// history log while the publisher runs.
			fileAppender.LockingModel = new FileAppender.MinimalLock();
			fileAppender.Name = "HistoryLog";

			PatternLayout layout = new PatternLayout("[%d] %5p [%t] (%M@%F:%L) - %m%n");
			fileAppender.Layout = layout;
			fileAppender.ActivateOptions();

			// A separate repository keeps history entries out of the main log4net configuration,
			// and the main log's settings cannot silence them. Creating the repository again would
			// fail, which is why Init returns early on later calls.
			ILoggerRepository repository = LogManager.CreateRepository("HistoryLogRepository");
			BasicConfigurator.Configure(repository, fileAppender);
			historyLog = LogManager.GetLogger(repository.Name, "HistoryLogLog");

			historySavePath = Path.Combine(path, "ExportHistory");
		}

		/// <summary>
		/// Copies each exported file into the history folder under its bare file name and logs its
		/// name and description. A file with the same name is logged with both sizes and then
		/// replaced. On the first failure the remaining files are not copied and the error is only
		/// logged.
		/// </summary>
		public static void LogExportFiles(List<FileInfoEx> files)
		{
			try
			{
				if (!Directory.Exists(historySavePath))
				{
					Directory.CreateDirectory(historySavePath);
				}

				foreach (FileInfoEx f in files)
				{
					historyLog.InfoFormat("Export file, name: {0}, description: {1}", f.Name, f.Description);
					FileInfo fileInfo = new FileInfo(f.Name);
					string dest = Path.Combine(historySavePath, fileInfo.Name);
					if (File.Exists(dest))
					{
						historyLog.ErrorFormat("Export file alrady exist: {0}, size: {1}, newSize: {2}", dest, new FileInfo(dest).Length, fileInfo.Length);
						File.Delete(dest);
					}
					File.Copy(f.Name, dest, true);
				}
			}
			catch (Exception ex)
			{
				historyLog.Error("Failed AddFiles", ex);
				LOG.Error("Failed AddFiles", ex);
			}
		}

		/// <summary>
		/// Writes one line only; a null "to" comes out as an empty value in the formatted text.
		/// </summary>
		public static void LogTimeSheet(int from, int? to, int number)
		{
			historyLog.InfoFormat("Export TimeSheet, from: {0}, to: {1}, number: {2}", from, to, number);
		}

		/// <summary>
		/// Logs a header and then one indented line per session with its export and session
		/// numbers, operational day and open and close times. A failure on any session stops the
		/// loop and is logged, not thrown.
		/// </summary>
		public static void LogSales(IList<Brarovo.Data.ExternalCafeSession> sessions, int from, int? to)
		{
			try
			{
				historyLog.InfoFormat("Export Sales, from: {0}, to: {1}", from, to);
				foreach (Brarovo.Data.ExternalCafeSession s in sessions)
				{
					historyLog.InfoFormat("\tSesssion, exportNumber: {0}, braratroNumber: {1}, FiscalNumber: {2}, operDay: {3}, open: {4}, close: {5}",
						s.ExportSessionNumber, s.SessionNumber, s.SessionFiscalNumber.GetValueOrFakeDefault(), s.OperDay.ToDateTime().ToShortDateString(), s.DateTimeOpened.GetValueOrFakeDefault(), s.DateTimeClosed.GetValueOrFakeDefault());
				}
			}
			catch (Exception ex)
			{
				historyLog.Error("Failed AddSales", ex);
				LOG.Error("Failed AddSales", ex);
			}
		}
	}
}
