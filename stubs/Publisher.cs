// Stand-in for the publisher service that hosts the plug-in: it loads the data processors named in
// a configuration file, keeps their local state, and moves encrypted containers, plain files and
// responses through a transport folder that two publishers share. Only what the plug-in calls,
// and what the example needs to play the service.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using log4net;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto;
using Brarovo.Framework.Plugin.Common;
using Brarovo.Framework.Xml;
using Brarovo.Integration.Publisher.Responses;

namespace Brarovo.Framework.Plugin.Common
{
	public interface ILoadableDataProcessor
	{
		void CleanUp();
		IXmlStored CreateSettings();
		void Initialize(IXmlStored settingsObj);
	}
}

namespace Brarovo.Integration.Publisher.Responses
{
	/// <summary>Writes responses into the transport folder and takes them back on the other side.</summary>
	public class ResponseTransmitter
	{
		private static readonly XmlSerializer serializer = new XmlSerializer(typeof(PublisherResponse));
		private readonly string folder;

		public ResponseTransmitter(string folder)
		{
			this.folder = folder;
		}

		public void AddResponse(PublisherResponse response)
		{
			using (var stream = File.Create(Path.Combine(folder, DateTime.UtcNow.Ticks + ".response")))
				serializer.Serialize(stream, response);
		}

		public List<PublisherResponse> TakeResponses()
		{
			var responses = new List<PublisherResponse>();
			foreach (string path in Directory.GetFiles(folder, "*.response").OrderBy(p => p))
			{
				using (var stream = File.OpenRead(path))
					responses.Add((PublisherResponse)serializer.Deserialize(stream));
				File.Delete(path);
			}
			return responses;
		}
	}
}

namespace Brarovo.Integration
{
	public enum ResponseType
	{
		OK,
		DownloadData,
		ProcessingAckDone,
		ProcessingDone,
		ProcessingFail,
		SUCCESS = ProcessingDone,
		ERROR = ProcessingFail
	}

	public class PublisherResponse
	{
		public PublisherResponse()
		{
		}

		public PublisherResponse(ResponseType responseType, Guid containerId, string message, string orgId, string fileName, object tag)
		{
			ResponseType = responseType;
			ContainerID = containerId;
			Message = message;
			OrgID = orgId;
			FileName = fileName;
			if (tag != null)
				SetTag(tag);
		}

		public ResponseType ResponseType { get; set; }
		public Guid ContainerID { get; set; }
		public string Message { get; set; }
		public string OrgID { get; set; }
		public string FileName { get; set; }
		/// <summary>The tag as XML, so that it travels with the response.</summary>
		public string Tag { get; set; }

		public void SetTag(object tag)
		{
			var text = new StringWriter();
			new XmlSerializer(tag.GetType()).Serialize(text, tag);
			Tag = text.ToString();
		}

		public T GetTag<T>()
		{
			return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(Tag));
		}
	}

	public class FileInfoEx
	{
		public FileInfoEx()
		{
		}

		public FileInfoEx(string name, long length, DateTime lastModified, string description)
		{
			Name = name;
			Length = length;
			LastModified = lastModified;
			Description = description;
		}

		public string Name { get; set; }
		public long Length { get; set; }
		public DateTime LastModified { get; set; }
		public string Description { get; set; }
	}

	/// <summary>A server session as the publisher's session list shows it.</summary>
	public class CafeSessionExt
	{
		public CafeSessionExt(ExternalCafeSession session)
		{
			Session = session;
		}

		public ExternalCafeSession Session { get; }
		public Guid? Id => Session.Id;
	}

	/// <summary>Zips a folder in memory and unpacks such bytes, entry names in code page 1251.</summary>
	public static class Zip1251
	{
		private static Encoding Encoding1251
		{
			get
			{
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
				return Encoding.GetEncoding(1251);
			}
		}

		public static byte[] ZipDirInMem(string folder)
		{
			var stream = new MemoryStream();
			using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true, Encoding1251))
			{
				foreach (string file in Directory.GetFiles(folder))
					zip.CreateEntryFromFile(file, Path.GetFileName(file));
			}
			return stream.ToArray();
		}

		public static void ExtractZipFile(byte[] data, string folder)
		{
			using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read, false, Encoding1251))
				zip.ExtractToDirectory(folder, true);
		}
	}

	public abstract class LoadableDataProcessor : ILoadableDataProcessor
	{
		public static readonly ILog LOG = LogManager.GetLogger(typeof(LoadableDataProcessor));

		public Worker ParentWorker { get; internal set; }

		public abstract string DisplayName { get; }
		public abstract string ExportFileName { get; }
		public abstract Type RelatedDataProcessorType { get; }

		public abstract IXmlStored CreateSettings();
		public abstract void Initialize(IXmlStored settingsObj);

		public virtual void InitializeOrganization(string organizationID)
		{
		}

		public virtual void CleanUp()
		{
		}
	}

	public abstract class UploadPrepareWorker : LoadableDataProcessor
	{
		public Uploader ParentUploader => (Uploader)ParentWorker;

		public abstract byte[] GetDataForUploading();

		public virtual string[] GetExtraUploadFiles()
		{
			return new string[0];
		}

		public virtual void WriteCryptoContainerMetadata(XmlWriter writer)
		{
			writer.WriteElementString("organization", ParentUploader.ParentPublisher.CurrentOrganizationID);
		}

		public virtual void OnOperationCompleteSuccesfull()
		{
		}

		public virtual void OnOperationCompleteSuccesfull(string file)
		{
		}

		public virtual bool OnAcceptResponse(PublisherResponse response)
		{
			return true;
		}

		public virtual void OnLogResult(bool error, Exception ex, string message)
		{
			if (error)
				LOG.Error(message, ex);
		}

		public virtual string GetLastDataDescription()
		{
			return string.Empty;
		}

		public virtual string GetDataDescription(object state)
		{
			return string.Empty;
		}
	}

	public abstract class DownloaderDataProcessor : LoadableDataProcessor
	{
		public Downloader ParentDownloader => (Downloader)ParentWorker;

		/// <summary>The type of the sender's local state that its containers carry.</summary>
		protected virtual Type DataSenderLocalStateType => null;

		public abstract void ProcessData(byte[] data);

		public virtual void ProcessCryptoContainerMetaData(string metadata)
		{
		}

		public virtual void DefaultGetUserDefineResponseTag(PublisherResponse response)
		{
		}

		public virtual void ProcessLocalDownloadedData()
		{
		}

		protected void GetOrganizationAndLocalStateFromMetadata(string metadata, out string organizationID, out object localState)
		{
			XElement root = XElement.Parse(metadata);
			organizationID = (string)root.Element("organization");
			XElement state = root.Element(DataSenderLocalStateType.Name);
			localState = state == null ? null : new XmlSerializer(DataSenderLocalStateType).Deserialize(state.CreateReader());
		}
	}

	public class PublisherSettings
	{
		public bool UseDuplexConnection { get; set; }
	}

	public class DownloaderSettings
	{
		public string LocalDir { get; set; }
	}

	/// <summary>The publisher's side of one data processor: an uploader or a downloader.</summary>
	public abstract class Worker
	{
		public PublisherService ParentPublisher { get; internal set; }

		/// <summary>Set only with a duplex connection.</summary>
		public ResponseTransmitter ResponseTransmitter { get; internal set; }
	}

	public class Uploader : Worker
	{
		private UploadPrepareWorker DataProcessor => (UploadPrepareWorker)ParentPublisher.DataProcessor;

		/// <summary>Uploads the current organization at once.</summary>
		public void SetImmediateOperation()
		{
			Upload(ParentPublisher.CurrentOrganizationID);
		}

		/// <summary>Puts a ready container on the transport.</summary>
		public void UploadData(string fileName)
		{
			File.Copy(fileName, Path.Combine(ParentPublisher.TransportFolder, Path.GetFileName(fileName)), true);
			ParentPublisher.Report("uploaded " + Path.GetFileName(fileName));
		}

		internal void Upload(string organizationID)
		{
			PublisherService publisher = ParentPublisher;
			publisher.EnterToOperation();
			try
			{
				publisher.CurrentOrganizationID = organizationID;
				byte[] data = DataProcessor.GetDataForUploading();
				if (data != null)
				{
					string fileName = Path.Combine(publisher.TransportFolder, publisher.GetUniqueFileName(DataProcessor.ExportFileName));
					string error;
					if (!CryptoContainerHelper.WriteContainer(publisher.Crypter, data, out error, fileName, DataProcessor.GetType(), DataProcessor.WriteCryptoContainerMetadata))
						throw new BrarovoException(error);
					publisher.Report("uploaded " + Path.GetFileName(fileName));
				}
				foreach (string path in DataProcessor.GetExtraUploadFiles())
				{
					File.Copy(path, Path.Combine(publisher.TransportFolder, Path.GetFileName(path)), true);
					publisher.Report("uploaded " + Path.GetFileName(path));
					DataProcessor.OnOperationCompleteSuccesfull(path);
				}
				DataProcessor.OnOperationCompleteSuccesfull();
				DataProcessor.OnLogResult(false, null, null);
			}
			catch (Exception ex)
			{
				publisher.Report("upload failed: " + ex.Message);
				DataProcessor.OnLogResult(true, ex, ex.Message);
			}
			finally
			{
				publisher.LeaveOperation();
			}
		}

		internal void AcceptResponses()
		{
			if (ResponseTransmitter == null)
				return;
			foreach (PublisherResponse response in ResponseTransmitter.TakeResponses())
			{
				ParentPublisher.CurrentOrganizationID = response.OrgID;
				ParentPublisher.Report("response " + response.ResponseType + " for " + response.OrgID);
				DataProcessor.OnAcceptResponse(response);
			}
		}
	}

	public class Downloader : Worker
	{
		public DownloaderSettings Settings { get; } = new DownloaderSettings();

		/// <summary>Set by a processor that sends its own responses.</summary>
		public bool OverrideDefaultCallback { get; set; }

		private DownloaderDataProcessor DataProcessor => (DownloaderDataProcessor)ParentPublisher.DataProcessor;

		internal void Download()
		{
			PublisherService publisher = ParentPublisher;
			foreach (string path in Directory.GetFiles(publisher.TransportFolder).OrderBy(p => p))
			{
				string name = Path.GetFileName(path);
				CryptoContainerInfo info;
				string error;
				if (name.EndsWith(DataProcessor.ExportFileName) && CryptoContainerHelper.ReadContainer(path, out info, out error))
				{
					string organizationID = (string)XElement.Parse(info.Metadata).Element("organization");
					if (publisher.OrganizationIDs.Contains(organizationID))
						Process(path, organizationID, info);
				}
				else
				{
					string organizationID = publisher.OrganizationIDs.FirstOrDefault(id => name.StartsWith(id + "_"));
					if (organizationID == null)
						continue;
					File.Move(path, Path.Combine(Settings.LocalDir, name), true);
					publisher.Report("received " + name);
					publisher.EnterToOperation();
					try
					{
						publisher.CurrentOrganizationID = organizationID;
						DataProcessor.ProcessLocalDownloadedData();
					}
					catch (Exception ex)
					{
						publisher.Report("processing failed: " + ex.Message);
					}
					finally
					{
						publisher.LeaveOperation();
					}
				}
			}
		}

		private void Process(string path, string organizationID, CryptoContainerInfo info)
		{
			PublisherService publisher = ParentPublisher;
			publisher.EnterToOperation();
			try
			{
				publisher.CurrentOrganizationID = organizationID;
				publisher.Report("received " + Path.GetFileName(path));
				DataProcessor.ProcessData(publisher.Crypter.DecryptData(info.Data));
				DataProcessor.ProcessCryptoContainerMetaData(info.Metadata);
				if (!OverrideDefaultCallback && ResponseTransmitter != null)
				{
					var response = new PublisherResponse { ResponseType = ResponseType.OK, OrgID = organizationID, FileName = Path.GetFileName(path) };
					DataProcessor.DefaultGetUserDefineResponseTag(response);
					ResponseTransmitter.AddResponse(response);
				}
			}
			catch (Exception ex)
			{
				publisher.Report("processing failed: " + ex.Message);
			}
			finally
			{
				File.Delete(path);
				publisher.LeaveOperation();
			}
		}
	}

	/// <summary>
	/// One publisher of the configuration: its organizations, key, folders, duplex setting and the
	/// data processor it hosts with that processor's settings node.
	/// </summary>
	public class PublisherService
	{
		private readonly object operationLock = new object();
		private readonly Dictionary<string, object> localStates = new Dictionary<string, object>();
		private readonly XmlNode settingsNode;

		public PublisherService(XmlElement node)
		{
			Name = node.GetAttribute("name");
			Crypter = new CrypterBase(node.GetAttribute("key"));
			HomeFolder = Path.GetFullPath(node.GetAttribute("home"));
			TransportFolder = Path.GetFullPath(node.GetAttribute("transport"));
			LocalTempFolderAbsolutePath = Path.Combine(HomeFolder, "temp");
			PublisherSettings.UseDuplexConnection = node.GetAttribute("duplex") == "true";
			foreach (XmlElement organization in node.SelectNodes("organization"))
				OrganizationIDs.Add(organization.GetAttribute("id"));
			settingsNode = node.SelectSingleNode("settings");
			DataProcessor = (LoadableDataProcessor)Activator.CreateInstance(Type.GetType(node.GetAttribute("worker"), true));
			Worker worker = DataProcessor is UploadPrepareWorker ? new Uploader() : (Worker)new Downloader();
			worker.ParentPublisher = this;
			if (worker is Downloader downloader)
				downloader.Settings.LocalDir = Path.GetFullPath(node.GetAttribute("localDir"));
			DataProcessor.ParentWorker = worker;
		}

		public string Name { get; }
		public List<string> OrganizationIDs { get; } = new List<string>();
		public string CurrentOrganizationID { get; set; }
		public CrypterBase Crypter { get; }
		public string HomeFolder { get; }
		public string TransportFolder { get; }
		public string LocalTempFolderAbsolutePath { get; }
		public PublisherSettings PublisherSettings { get; } = new PublisherSettings();
		public LoadableDataProcessor DataProcessor { get; }
		public Worker Worker => DataProcessor.ParentWorker;

		/// <summary>Stands in for locking the RKeeper users: it keeps the state asked for.</summary>
		public bool UsersLocked { get; private set; }

		/// <summary>The publishers of a configuration file; relative paths are taken from its folder.</summary>
		public static List<PublisherService> Load(string configPath)
		{
			var document = new XmlDocument();
			document.Load(configPath);
			Directory.SetCurrentDirectory(Path.GetDirectoryName(Path.GetFullPath(configPath)));
			return document.DocumentElement.SelectNodes("publisher").Cast<XmlElement>().Select(node => new PublisherService(node)).ToList();
		}

		public static PublisherService Find(List<PublisherService> publishers, string name)
		{
			return publishers.Single(p => p.Name == name);
		}

		/// <summary>Starts every publisher, uploads, delivers to the downloaders, returns the responses and stops.</summary>
		public static void RunCycle(List<PublisherService> publishers)
		{
			publishers.ForEach(p => p.Start());
			publishers.ForEach(p => p.Upload());
			publishers.ForEach(p => p.Download());
			publishers.ForEach(p => p.AcceptResponses());
			publishers.ForEach(p => p.Stop());
		}

		public void Start()
		{
			Directory.CreateDirectory(TransportFolder);
			Directory.CreateDirectory(LocalTempFolderAbsolutePath);
			if (Worker is Downloader downloader)
				Directory.CreateDirectory(downloader.Settings.LocalDir);
			if (PublisherSettings.UseDuplexConnection)
				Worker.ResponseTransmitter = new ResponseTransmitter(TransportFolder);
			XMLHelper.Crypter = Crypter;
			IXmlStored settings = DataProcessor.CreateSettings();
			settings.Load(settingsNode);
			DataProcessor.Initialize(settings);
			foreach (string organizationID in OrganizationIDs.ToList())
			{
				CurrentOrganizationID = organizationID;
				DataProcessor.InitializeOrganization(organizationID);
			}
			Report("started " + DataProcessor.DisplayName);
		}

		public void Stop()
		{
			DataProcessor.CleanUp();
			localStates.Clear();
			Report("stopped");
		}

		public void Upload()
		{
			if (Worker is Uploader uploader)
				OrganizationIDs.ToList().ForEach(uploader.Upload);
		}

		public void Download()
		{
			(Worker as Downloader)?.Download();
		}

		public void AcceptResponses()
		{
			(Worker as Uploader)?.AcceptResponses();
		}

		public T GetLocalState<T>() where T : new()
		{
			string path = GetLocalStateFilePath(typeof(T));
			object state;
			if (!localStates.TryGetValue(path, out state))
			{
				state = File.Exists(path) ? ObjectStateSaver.LoadObjectState<T>(path) : new T();
				localStates[path] = state;
			}
			return (T)state;
		}

		public string GetLocalStateFilePath(Type type)
		{
			return Path.Combine(HomeFolder, CurrentOrganizationID ?? string.Empty, type.Name + ".xml");
		}

		public string GetUniqueFileName(string name)
		{
			return DateTime.UtcNow.Ticks + "_" + name;
		}

		public void EnterToOperation()
		{
			Monitor.Enter(operationLock);
		}

		public void LeaveOperation()
		{
			Monitor.Exit(operationLock);
		}

		public bool SetUserLock(bool locked)
		{
			UsersLocked = locked;
			return true;
		}

		internal void Report(string text)
		{
			Console.WriteLine("[" + Name + "] " + text);
		}
	}
}
