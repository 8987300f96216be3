// Stand-in for the publisher framework's shared library: logging, exceptions, settings, XML state,
// crypto containers, the synchronizer interfaces and the small UI and localisation hooks that the
// plug-in touches. Only the members the plug-in calls.
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using Brarovo.Data;
using Brarovo.Framework.Common.Crypto;
using Brarovo.Framework.Xml;

namespace Brarovo.Framework.Common
{
	public class LogWrapper
	{
		public LogWrapper(Type type)
		{
			Log = LogManager.GetLogger(type);
		}

		public ILog Log { get; }
	}

	public class BrarovoException : Exception
	{
		public BrarovoException(string message) : base(message)
		{
		}
	}

	public static class Config
	{
		public static string HomePath { get; set; }
	}

	public static class BaseConfig
	{
		public static void Initialize()
		{
			Config.HomePath = Config.HomePath ?? AppContext.BaseDirectory;
		}
	}

	public class AccessSettings
	{
		public string Login { get; set; }
		public string Password { get; set; }
	}

	/// <summary>Where the server is and how to sign in; kept as attributes of its own node.</summary>
	public class RemoteResourceSettings
	{
		public string Address { get; set; }
		public AccessSettings AccessSettings { get; } = new AccessSettings();
		public EntityCacheMode? EntityCacheMode { get; set; }

		public void Load(XmlNode node)
		{
			Address = node.GetAttrValue("address", string.Empty);
			AccessSettings.Login = node.GetAttrValue("login", string.Empty);
			AccessSettings.Password = node.GetAttrValue("password", string.Empty);
			string mode = node.GetAttrValue("entityCacheMode", string.Empty);
			EntityCacheMode = mode.Length == 0 ? (EntityCacheMode?)null : (EntityCacheMode)Enum.Parse(typeof(EntityCacheMode), mode);
		}

		public void Save(XmlNode node)
		{
			node.SetAttribute("address", Address);
			node.SetAttribute("login", AccessSettings.Login);
			node.SetAttribute("password", AccessSettings.Password);
			if (EntityCacheMode.HasValue)
				node.SetAttribute("entityCacheMode", EntityCacheMode.Value.ToString());
		}
	}
}

namespace Brarovo.Framework.Xml
{
	public interface IXmlStored
	{
		void Load(XmlNode parentSettingsNode);
		void Save(XmlNode settingsNode);
	}

	public static class XMLHelper
	{
		/// <summary>The crypter that exchange files are written and read with; null for plain files.</summary>
		public static CrypterBase Crypter { get; set; }

		/// <summary>The child element of that name, made when it is missing.</summary>
		public static XmlNode SetNode(this XmlNode node, string name)
		{
			XmlNode child = node.SelectSingleNode(name);
			if (child == null)
			{
				XmlDocument document = node as XmlDocument ?? node.OwnerDocument;
				child = node.AppendChild(document.CreateElement(name));
			}
			return child;
		}

		public static void SetAttribute(this XmlNode node, string name, string value)
		{
			((XmlElement)node).SetAttribute(name, value);
		}

		public static T GetAttrValue<T>(this XmlNode node, string name, T defaultValue)
		{
			XmlAttribute attribute = node.Attributes[name];
			return attribute == null ? defaultValue : (T)Convert.ChangeType(attribute.Value, typeof(T), CultureInfo.InvariantCulture);
		}
	}

	public static class ObjectStateSaver
	{
		public static void SaveObjectState(string path, object state)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			using (var stream = File.Create(path))
				new XmlSerializer(state.GetType()).Serialize(stream, state);
		}

		public static void SaveObjectState(XmlWriter writer, object state)
		{
			new XmlSerializer(state.GetType()).Serialize(writer, state);
		}

		public static T LoadObjectState<T>(string path)
		{
			using (var stream = File.OpenRead(path))
				return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
		}
	}
}

namespace Brarovo.Framework.Common.Crypto
{
	/// <summary>AES with a key derived from the configured key text; each message carries its IV.</summary>
	public class CrypterBase
	{
		private readonly byte[] key;

		public CrypterBase(string keyText)
		{
			key = SHA256.HashData(Encoding.UTF8.GetBytes(keyText));
		}

		public byte[] EncryptData(byte[] data)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				byte[] encrypted = aes.EncryptCbc(data, aes.IV);
				byte[] result = new byte[aes.IV.Length + encrypted.Length];
				aes.IV.CopyTo(result, 0);
				encrypted.CopyTo(result, aes.IV.Length);
				return result;
			}
		}

		public byte[] DecryptData(byte[] data)
		{
			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				return aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16));
			}
		}
	}

	public class CryptoContainerInfo
	{
		public string OwnerType { get; set; }
		public string Metadata { get; set; }
		/// <summary>The data as the crypter encrypted it.</summary>
		public byte[] Data { get; set; }
	}

	/// <summary>A container file: a mark, the owner type, the metadata XML and the encrypted data.</summary>
	public static class CryptoContainerHelper
	{
		private const string MARK = "BRAROVO-CRYPTO-CONTAINER-1";

		public static bool WriteContainer(CrypterBase crypter, byte[] data, out string errorDescription, string fileName, Type ownerType, Action<XmlWriter> writeMetadata)
		{
			try
			{
				var metadata = new StringBuilder();
				using (XmlWriter writer = XmlWriter.Create(metadata, new XmlWriterSettings { OmitXmlDeclaration = true }))
				{
					writer.WriteStartElement("metadata");
					writeMetadata?.Invoke(writer);
					writer.WriteEndElement();
				}
				byte[] encrypted = crypter.EncryptData(data);
				using (var output = new BinaryWriter(File.Create(fileName)))
				{
					output.Write(MARK);
					output.Write(ownerType.FullName);
					output.Write(metadata.ToString());
					output.Write(encrypted.Length);
					output.Write(encrypted);
				}
				errorDescription = null;
				return true;
			}
			catch (Exception ex)
			{
				errorDescription = "Cannot write container " + fileName + ": " + ex.Message;
				return false;
			}
		}

		public static bool ReadContainer(string fileName, out CryptoContainerInfo info, out string errorDescription)
		{
			info = null;
			try
			{
				using (var input = new BinaryReader(File.OpenRead(fileName)))
				{
					if (input.ReadString() != MARK)
					{
						errorDescription = fileName + " is not a crypto container";
						return false;
					}
					info = new CryptoContainerInfo { OwnerType = input.ReadString(), Metadata = input.ReadString() };
					info.Data = input.ReadBytes(input.ReadInt32());
				}
				errorDescription = null;
				return true;
			}
			catch (Exception ex)
			{
				errorDescription = fileName + " is not a crypto container: " + ex.Message;
				return false;
			}
		}
	}
}

namespace Brarovo.Framework.Common.Crypto.PropertyGrid
{
	/// <summary>Shows a settings object's own properties under its row in a property grid.</summary>
	public class ChildObjectConverter : ExpandableObjectConverter
	{
	}
}

namespace Brarovo.Framework.Localization
{
	public static class Localizer
	{
		public static CultureInfo Culture { get; set; }
	}
}

namespace Brarovo.Framework.Logging
{
	public enum ProblemSeverity
	{
		ERROR
	}
}

namespace Remote.Utils
{
	using System.Collections.Generic;
	using Brarovo.Framework.Logging;

	/// <summary>
	/// Stand-in for the notifications that the publisher's clients show: it prints them and keeps
	/// them for the session.
	/// </summary>
	public static class NotificationHelper
	{
		public static readonly List<string> Sent = new List<string>();

		public static void SendClientNotification(ProblemSeverity severity, string message, Exception ex)
		{
			string text = severity + ": " + message;
			lock (Sent)
				Sent.Add(text);
			Console.Error.WriteLine("notification " + text);
		}
	}
}

namespace Brarovo.Common
{
	public interface ISynchronizer
	{
		IEndSynchronizer BeginInvoke(Delegate handler, object arg);
		IEndSynchronizer BeginInvoke(Delegate handler, object arg, params object[] outArgs);
		bool InvokeRequired { get; }
	}

	public interface IEndSynchronizer
	{
		void WaitForEnd();
	}
}

namespace Brarovo.Common.Extensions
{
	public static class NullableExtensions
	{
		/// <summary>The value, or the type's default where there is none.</summary>
		public static T GetValueOrFakeDefault<T>(this T? value) where T : struct
		{
			return value ?? default(T);
		}

		public static DateTime ToDateTime(this DateTime? value)
		{
			return value.GetValueOrFakeDefault();
		}
	}
}

namespace Brarovo.UI
{
	public enum BackVisualizationMode
	{
		TRANSPARENT
	}

	/// <summary>Stand-in for the back office's look settings; there is no window here.</summary>
	public class VisualConfiguration
	{
		public static readonly VisualConfiguration INSTANCE = new VisualConfiguration();

		public BackVisualizationMode BackVisualizationMode { get; set; }
	}
}
