/*
 * Shared helpers for the publisher's RMS integration: connection setup, picking data files by mask
 * and organization, moving files into processed or unprocessed folders, temp folders, and moving
 * files into or out of crypto containers. The static constructor builds the mask sets and
 * registers entity classes once, before any member runs. If InitBlindClient or InitLightClient is
 * called, it chooses the entity provider and client type that ConnectToRms then uses; otherwise
 * ConnectToRms installs a PublisherEntityManagerFactory on its first call. Connection state lives
 * in static fields shared by all callers in the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;

using log4net;

using Brarovo.Common;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Data;
using Brarovo.Framework.Localization;
using braratroWelveDexInterface;
using Brarovo.Framework.Common.Crypto;
using braratroWelveDexIntegration;
using System.Text;

namespace Brarovo.Integration.Publisher
{
	public static class RmsHelper
	{
		private static readonly LogWrapper logWrapper = new LogWrapper(typeof (RmsHelper));
		/// <summary>
		/// Set by either Init method or by the first ConnectToRms; once it is true, ConnectToRms
		/// keeps the provider factory already installed.
		/// </summary>
		private static bool entityManagerInited = false;
		/// <summary>
		/// Sent as the client type by ConnectToRms; stays "BACK" unless an Init method changed it
		/// to "INTEGRATION_LIGHT".
		/// </summary>
		private static string clientType = "BACK";
		
		/// <summary>
		/// Each set lists a plain name and an "-em" variant; _1CToRmsFilesMasks is MenuMasks plus
		/// StaffMasks, and RmsTo1CFilesMasks is SaleMasks plus TimeMasks.
		/// </summary>
		public static readonly string[] _1CToRmsFilesMasks;
		public static readonly string[] MenuMasks;
		public static readonly string[] StaffMasks;
		public static readonly string[] AnnouncementMasks;
		public static readonly string[] IncentiveMasks;
		
		public static readonly string[] RmsTo1CFilesMasks;
		public static readonly string[] SaleMasks;
		public static readonly string[] TimeMasks;

		static RmsHelper()
		{
			_1CToRmsFilesMasks = new[]
								 {
									 "*menu.dat",
									 "*menu-em.dat",
									 "*staff.dat",
									 "*staff-em.dat"
								 };

			MenuMasks = new[]
						{
							 "*menu.dat",
							 "*menu-em.dat",
						};
			StaffMasks = new[]
						 {
							 "*staff.dat",
							 "*staff-em.dat"
						 };
			AnnouncementMasks = new[]
						 {
							 "*announcement.dat",
							 "*announcement-em.dat"
						 };
			IncentiveMasks = new[]
						 {
							 "*incentive.dat",
							 "*incentive-em.dat"
						 };
			
			RmsTo1CFilesMasks = new[]
									{
										"*sale.dat",
										"*sale-em.dat",
										"*time.dat",
										"*time-em.dat"
									};
			SaleMasks = new[]
							{
								"*sale.dat",
								"*sale-em.dat"
							};
			TimeMasks = new[]
							{
								"*time.dat",
								"*time-em.dat"
							};
			// Runs once, before first use of RmsHelper, so callers need not register entity
			// classes themselves.
			BaseConfig.Initialize();
			Brarovo.Data.EntitiesRegistry.RegisterClasses();
			TransferEntitiesRegistry.RegisterClasses();
		}

		private static ILog Log
		{
			get
			{
				return logWrapper.Log;
			}
		}

		public static bool RmsConnected
		{
			get;
			private set;
		}

		public static void InitBlindClient(bool isDeepEntity)
		{
			clientType = "INTEGRATION_LIGHT";
			EntityManager.EntitiesProviderFactory = new NonCacheEntitiesProviderFactory();
			Localizer.Culture = Thread.CurrentThread.CurrentCulture;
			entityManagerInited = true;
		}

		/// <summary>
		/// CafeSetup is always among the filtered types, and a caller's list that lacks it gets it
		/// added in place. The same timeout is passed as both server timeouts.
		/// </summary>
		public static void InitLightClient(List<Type> types, int timeout)
		{
			clientType = "INTEGRATION_LIGHT";
			EntityManager.EntitiesProviderFactory = new FilteredEntitiesProviderFactory();
			if (types == null)
			{
				types = new List<Type> { typeof(CafeSetup) };
			}
			else if(!types.Contains(typeof(CafeSetup)))
				types.Add(typeof(CafeSetup));
			FilteredEntityManager.AddFilteredTypes(types);

			UpdateManager.INSTANCE.SetServerTimeout(timeout, timeout);

			Localizer.Culture = Thread.CurrentThread.CurrentCulture;
			entityManagerInited = true;
		}

		public static void ConnectToRms(RemoteResourceSettings settings)
		{
			if (!entityManagerInited)
			{
				PublisherEntityManager.CacheFileName = Config.HomePath + "\\publisher_plugin.bn";
				EntityManager.EntitiesProviderFactory = new PublisherEntityManagerFactory();
				Localizer.Culture = Thread.CurrentThread.CurrentCulture;
				entityManagerInited = true;
			}
			// An empty address skips the connection but leaves the entity provider installed; a
			// second call while connected does nothing.
			if (String.IsNullOrEmpty(settings.Address))
				return;
			if (RmsConnected)
				return;
			Log.Debug("Connect to RMS server..");
			// An empty login is replaced on the caller's settings object with the default
			// integration user and its password, so later calls reuse them.
			if (String.IsNullOrEmpty(settings.AccessSettings.Login))
			{
				settings.AccessSettings.Login = "SystemIntegrationUser";
				settings.AccessSettings.Password = ServerSession.GetDefaultIntegrationUserPassword();
			}
			ConnectionResult result = ServerSession.Connect(clientType, settings.Address, settings.AccessSettings.Login, settings.AccessSettings.Password, new Synchronizer());
			// Any result other than OK throws and leaves RmsConnected false, so the next call
			// tries again.
			if (result != ConnectionResult.OK)
			{
				throw new BrarovoException("Can not connect to RMS server: " + result);
			}
			RmsConnected = true;
		}

		public static void DisconnectFromRms()
		{
			// RmsConnected is reset, so a later ConnectToRms call connects again.
			if (RmsConnected)
			{
				ServerSession.Disconnect();
				RmsConnected = false;
			}
		}

		/// <summary>
		/// Searches dirName only, not its subfolders, and returns matches grouped in mask order;
		/// each kept file's FileItem text becomes its Description, which GetDataDescription later
		/// prints.
		/// </summary>
		public static List<FileInfoEx> GetFiles(string[] masks, string organizationID, string dirName)
		{
			Log.InfoFormat("organizationID: [{0}]", organizationID);

			var result = new List<FileInfoEx>();

			Log.Info("Files in direcory: " + string.Join(",", Directory.GetFiles(dirName)));

			foreach (string mask in masks)
			{
				string[] files = Directory.GetFiles(dirName, mask, SearchOption.TopDirectoryOnly);
				foreach (string fileName in files)
				{
					var shortFileName = Path.GetFileName(fileName);
					// File names must begin with the organization ID and "_"; for example, with ID "12",
					// "12_sale.dat" is kept and "34_sale.dat" and "123_sale.dat" are skipped.
					if (!shortFileName.StartsWith(organizationID + "_"))
					{
						
						Log.WarnFormat("File {0} have another organization", shortFileName);
						continue;
					}
					bool successFlag;
					// Files that FileItem cannot parse are logged and skipped, so one bad file
					// does not stop the scan.
					var fileItem = FileItem.CreateFromFilePath(fileName, 0, out successFlag);
					if (!successFlag)
					{
						Log.WarnFormat("File {0} not valid", shortFileName);
						continue;
					}

					var fileInfo = new FileInfo(fileName);

					result.Add(new FileInfoEx(fileName, fileInfo.Length, fileInfo.LastWriteTime, fileItem.ToString()));
				}
			}

			return result;
		}

		public static List<FileItem> ConvertToFileItems(List<FileInfoEx> files)
		{
			var actualFiles = new List<FileItem>(files.Count);

			foreach (var file in files)
			{
				actualFiles.Add(FileItem.CreateFromFilePath(file.Name, 0));
			}

			return actualFiles;
		}

		public static void MoveFilesToProcessed(List<FileItem> files, string rootFolder, bool isProcessed)
		{
			// Files go to the processed or unprocessed subfolder of rootFolder, which is created
			// if absent.
			string destFolder = isProcessed ? BriroZaConstants.PROCESSED_FOLDER : BriroZaConstants.UNPROCESSED_FOLDER;
			destFolder = Path.Combine(rootFolder, destFolder);
			if (!Directory.Exists(destFolder))
			{
				Directory.CreateDirectory(destFolder);
			}
			foreach (var file in files)
			{
				try
				{
					var fileDest = Path.Combine(destFolder, file.FileName);
					Log.DebugFormat("Move processed file '{0}' to '{1}'", file.FileName, fileDest);

					// Copy with overwrite, then delete, so a file already at the destination is
					// replaced and a failed copy leaves the source in place.
					File.Copy(file.FullPath, fileDest, true);

					File.Delete(file.FullPath);
				}
				catch (IOException ex)
				{
					// Only IOException is caught: that file stays put and the loop goes on; other
					// exceptions, such as UnauthorizedAccessException, end the loop.
					Log.ErrorFormat("Exception on moving file '{0}': {1}", file.FullPath, ex);
				}
			}
		}

		/// <summary>
		/// Rebuilds FileItem objects from each path before moving, so the names must point at the
		/// files that should move.
		/// </summary>
		public static void MoveFilesToProcessed(List<FileInfoEx> files, string rootFolder, bool isProcessed)
		{
			var actualFiles = ConvertToFileItems(files);

			MoveFilesToProcessed(actualFiles, rootFolder, isProcessed);
		}

		/// <summary>
		/// One line per file in LastProcessed, in list order; an empty list gives an empty string.
		/// </summary>
		internal static string GetDataDescription(_1CToRmsUploadPrepareWorkerLocalState state)
		{
			var sb = new StringBuilder();
			foreach (var processed in state.LastProcessed)
			{
				sb.AppendLine(processed.Description);
			}
			return sb.ToString();
		}



		internal static void CreateTempFolder(string folderName)
		{
			Log.Debug("Create temporary folder: " + folderName);
			Directory.CreateDirectory(folderName);
		}

		internal static void DeleteTempFolder(string folderName)
		{
			// A missing folder is a no-op; otherwise the folder and everything in it are deleted.
			if (!Directory.Exists(folderName))
				return;
			Log.Debug("Delete temporary folder: " + folderName);
			Directory.Delete(folderName, true);
		}

		/// <summary>
		/// Each file's bytes are wrapped into a container with the same file name in dirForPublish;
		/// the first failed write throws, and containers already written stay.
		/// </summary>
		internal static void CryptAndPublish(IEnumerable<FileInfoEx> files, string dirForPublish, CrypterBase crypter, Type ownerType)
		{
			foreach (FileInfoEx fileInfo in files)
			{
				Log.Debug("Process file: " + fileInfo.Name);
				string containerName = Path.Combine(dirForPublish, Path.GetFileName(fileInfo.Name));

				Log.Debug("Read unprotected temporary file..");
				byte[] fileData = File.ReadAllBytes(fileInfo.Name);

				Log.Debug("Write protected container: " + containerName);
				string errorDescription;
				if (!CryptoContainerHelper.WriteContainer(crypter, fileData, out errorDescription, containerName, ownerType, null))
					throw new BrarovoException(errorDescription);
			}
		}

		/// <summary>
		/// Writes each decrypted file under its own name into tempDir and zips the whole directory,
		/// so any file already in tempDir is zipped too; a container that cannot be read throws.
		/// </summary>
		internal static byte[] DecryptContainersAndZip(IEnumerable<FileInfoEx> files, CrypterBase crypter, string tempDir)
		{
			CreateTempFolder(tempDir);

			foreach (FileInfoEx fileInfo in files)
			{
				CryptoContainerInfo containerInfo;
				string errorDescription;
				if (!CryptoContainerHelper.ReadContainer(fileInfo.Name, out containerInfo, out errorDescription))
					throw new BrarovoException(errorDescription);

				var decryptedData = crypter.DecryptData(containerInfo.Data);

				File.WriteAllBytes(Path.Combine(tempDir, Path.GetFileName(fileInfo.Name)), decryptedData);
			}

			return Zip1251.ZipDirInMem(tempDir);
		}
	}

	/// <summary>
	/// Hands out PublisherEntityManager instances; ConnectToRms installs it when no Init method
	/// ran.
	/// </summary>
	class PublisherEntityManagerFactory : IEntitiesProviderFactory
	{
		public IEntitiesProvider Create()
		{
			return new PublisherEntityManager();
		}
	}

	class PublisherEntityManager : RMSEntityManager
	{
		public override string CacheFilePath
		{
			get { return cacheFileName; }
		}
		/// <summary>
		/// Static, so the path set once by ConnectToRms is shared by every PublisherEntityManager
		/// instance.
		/// </summary>
		private static string cacheFileName;
		public static string CacheFileName
		{
			set { cacheFileName = value; }
		}
	}

}
