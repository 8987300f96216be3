/*
 * Persisted receiver state that holds the last revision accepted from sender metadata, returned as
 * the response tag.
 */
using System;

using Brarovo.Framework.Data;
using System.Xml.Serialization;

namespace Brarovo.Integration.Publisher
{
	[Serializable]
	public class _1CFromRmsDownloaderDataProcessorLocalState
	{
		[XmlIgnore]
		private int lastAcceptedRevision;

		public int LastAcceptedRevision
		{
			get
			{
				return lastAcceptedRevision;
			}
			set
			{
				lastAcceptedRevision = value;
			}
		}
	}
}
