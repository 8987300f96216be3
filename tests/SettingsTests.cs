/*
 * Round-trips each worker's settings through XML. A settings fragment is wrapped in a root
 * element, loaded into the object that the worker's CreateSettings returns, and saved under a
 * fresh root. The output must equal the input, and a second load-and-save pass must give the same
 * output again. Each helper builds its own XmlDocument, so the steps share no state.
 */
using System;
using System.Xml;
using Brarovo.Framework.Xml;
using Xunit;

namespace Brarovo.Integration.Publisher.Tests
{
	/// <summary>Settings load from the configuration, and what Save writes loads back the same.</summary>
	public class SettingsTests
	{
		[Theory]
		[InlineData(typeof(_1CToRmsUploadPrepareWorkerMenu), "<_1CToRmsUploadPrepareWorkerSettings exportFolder='/data/export' />")]
		[InlineData(typeof(RmsFrom1CDownloaderDataProcessorMenu), "<rmsFrom1CDownloaderDataProcessorSettings><braratroRMSConnection address='/data/server.xml' login='user' password='secret' entityCacheMode='Light' /></rmsFrom1CDownloaderDataProcessorSettings>")]
		[InlineData(typeof(RmsTo1CUploadPrepareWorkerSales), "<rmsTo1CUploadPrepareWorkerSettings autoCorrectIds='True'><braratroRMSConnection address='/data/server.xml' login='user' password='secret' /></rmsTo1CUploadPrepareWorkerSettings>")]
		[InlineData(typeof(_1CFromRmsDownloaderDataProcessorSales), "<_1CFromRmsDownloaderDataProcessorSettings cryptOnPublish='False' />")]
		[InlineData(typeof(RKeeperTo1CUploadPrepareWorker), "<rKeeperTo1CUploadPrepareWorkerSettings intermediateExportFolder='/data/sales' />")]
		[InlineData(typeof(RKeeperFromChainDownloaderDataProcessorMenu), "<rKeeperFromChainDownloaderDataProcessorSettings alertRecipients='\\\\cashier; \\\\manager' />")]
		public void WhatSaveWritesLoadsBackTheSame(Type worker, string settingsXml)
		{
			// The fragment is wrapped in a root because Load hands DocumentElement to the
			// settings.
			IXmlStored loaded = Load(worker, "<settings>" + settingsXml + "</settings>");
			var saved = new XmlDocument();
			saved.AppendChild(saved.CreateElement("settings"));
			loaded.Save(saved.DocumentElement);

			// Quotes are swapped because the inline data uses single quotes and the saved XML uses
			// double quotes. Attribute order and values such as 'True' must also match exactly.
			Assert.Equal(settingsXml.Replace('\'', '"'), saved.DocumentElement.InnerXml);
			// The saved OuterXml still has its root, so it loads like the first input.
			Assert.Equal(saved.DocumentElement.InnerXml, Save(Load(worker, saved.OuterXml)));
		}

		private static IXmlStored Load(Type worker, string xml)
		{
			var document = new XmlDocument();
			document.LoadXml(xml);
			// Each worker type needs a parameterless constructor, or Activator.CreateInstance
			// throws.
			IXmlStored settings = ((LoadableDataProcessor)Activator.CreateInstance(worker)).CreateSettings();
			settings.Load(document.DocumentElement);
			return settings;
		}

		private static string Save(IXmlStored settings)
		{
			var document = new XmlDocument();
			document.AppendChild(document.CreateElement("settings"));
			settings.Save(document.DocumentElement);
			// InnerXml leaves out the root, so the result compares against the fragment alone.
			return document.DocumentElement.InnerXml;
		}
	}
}
