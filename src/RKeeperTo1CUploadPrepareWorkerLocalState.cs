/*
 * Serializable local state; LastProcessed and all other members come from the base type.
 */
using System;
namespace Brarovo.Integration.Publisher
{
	[Serializable]
	public sealed class RKeeperTo1CUploadPrepareWorkerLocalState : _1CToRmsUploadPrepareWorkerLocalState
	{
	}
}
