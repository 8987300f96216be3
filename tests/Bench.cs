/*
 * Gives each test its own temporary folder holding an XML server store, and builds publishers
 * there from XML elements. The constructor serializes the given StoreData to server.xml, and
 * Store() deserializes it again, so assertions see whatever the publishers and RmsStore wrote.
 * Publisher wires a name, worker type, home, shared transport and a name-local folder under Root.
 * Start records each publisher so Dispose can stop it before the whole tree is deleted. Exchange
 * runs upload, then download, then response acceptance across the given publishers, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Brarovo.Data;
using Brarovo.Framework.Common.Crypto;
using Brarovo.Framework.RmsServer;
using Xunit;

// The plug-in, the server store and the publisher keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Integration.Publisher.Tests
{
	/// <summary>
	/// A folder with a server store and publishers configured as the example's are; what it
	/// started it stops.
	/// </summary>
	public sealed class Bench : IDisposable
	{
		private static readonly XmlSerializer storeSerializer = new XmlSerializer(typeof(StoreData));
		private readonly List<PublisherService> started = new List<PublisherService>();

		public Bench(StoreData store)
		{
			Directory.CreateDirectory(Root);
			using (var stream = File.Create(StorePath))
				storeSerializer.Serialize(stream, store);
		}

		/// <summary>
		/// A random name under the temp folder keeps benches apart. The name is set once per
		/// instance, so every path of a bench shares it.
		/// </summary>
		public string Root { get; } = Path.Combine(Path.GetTempPath(), "brarovo-tests", Path.GetRandomFileName());
		public string StorePath => At("server.xml");
		/// <summary>
		/// Workers' settings embed this element. Its address is the server.xml path, so workers and
		/// tests use one store.
		/// </summary>
		public string Connection => "<braratroRMSConnection address='" + StorePath + "' />";

		public string At(string relative) => Path.Combine(Root, relative);

		public StoreData Store()
		{
			using (var stream = File.OpenRead(StorePath))
				return (StoreData)storeSerializer.Deserialize(stream);
		}

		public PublisherService Publisher(string name, Type worker, string settings, string transport, bool duplex = true, params string[] organizations)
		{
			var document = new XmlDocument();
			// Every publisher gets the same key value. With no organizations given, a publisher
			// serves organization 100 alone; an explicit empty array also falls back to 100.
			document.LoadXml("<publisher name='" + name + "' worker='" + worker.AssemblyQualifiedName + "' key='test-key' home='" + At(name)
				+ "' transport='" + At(transport) + "' duplex='" + (duplex ? "true" : "false") + "' localDir='" + At(name + "-local") + "'>"
				+ string.Concat((organizations.Length == 0 ? new[] { "100" } : organizations).Select(o => "<organization id='" + o + "' />"))
				+ "<settings>" + settings + "</settings></publisher>");
			return new PublisherService(document.DocumentElement);
		}

		public void Start(params PublisherService[] publishers)
		{
			foreach (var publisher in publishers)
			{
				publisher.Start();
				// A publisher is added only after Start returns, so one whose Start throws is not
				// stopped again in Dispose.
				started.Add(publisher);
			}
		}

		public void Stop(PublisherService publisher)
		{
			// The publisher is removed first so that Dispose won't stop it a second time.
			started.Remove(publisher);
			publisher.Stop();
		}

		/// <summary>Upload, delivery and responses between publishers already started.</summary>
		public static void Exchange(params PublisherService[] publishers)
		{
			// Each phase runs for every publisher before the next phase starts. One side's upload
			// is therefore in transport before the other downloads, and responses written during
			// download are accepted within the same call.
			publishers.ToList().ForEach(p => p.Upload());
			publishers.ToList().ForEach(p => p.Download());
			publishers.ToList().ForEach(p => p.AcceptResponses());
		}

		/// <summary>Writes the text as a container with the publisher's key, as the accounting side does.</summary>
		public static string Seal(PublisherService publisher, string text, string path)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			string error;
			// Fails the test with the helper's error text if the container can't be written.
			Assert.True(CryptoContainerHelper.WriteContainer(publisher.Crypter, System.Text.Encoding.UTF8.GetBytes(text), out error, path, typeof(Bench), null), error);
			return path;
		}

		public static T State<T>(PublisherService publisher, string organization = "100") where T : new()
		{
			// Local state is kept per organization, so the current organization is set first. The
			// default of 100 matches Publisher's default.
			publisher.CurrentOrganizationID = organization;
			return publisher.GetLocalState<T>();
		}

		public void Dispose()
		{
			foreach (var publisher in started.ToArray())
				publisher.Stop();
			// The folder is deleted recursively, after the publishers this bench started are
			// stopped.
			Directory.Delete(Root, true);
		}

		public static ExternalCafeSession Session(int number, DateTime opened, DateTime? closed, int revision)
		{
			// Sales scale with the number: session 7 sells 7 units for 70. OperDay is the opening
			// date, and a null closing time leaves the shift open.
			return new ExternalCafeSession
			{
				Id = Guid.NewGuid(), SessionNumber = number, OperDay = opened.Date, DateTimeOpened = opened, DateTimeClosed = closed, Revision = revision,
				Sales = { new ExternalSale { Product = "Tea", Amount = number, Sum = 10 * number } }
			};
		}
	}
}
