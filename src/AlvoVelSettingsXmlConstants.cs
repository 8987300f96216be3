/*
 * String constants used as names in XML settings: root node names for the 1C/RMS upload-prepare
 * workers, the rKeeper-to-1C worker and two downloader data processors, plus names for the
 * encrypt-on-publish flag, the RMS connection and the export and intermediate export folders.
 */
namespace Brarovo.Integration.Publisher
{
	public static class AlvoVelSettingsXmlConstants
	{
		public const string _1C_TO_RMS_UPLOAD_PREPARE_WORKER_SETTINGS_NODE = "_1CToRmsUploadPrepareWorkerSettings";

		public const string RMS_FROM_1C_DOWNLOADER_DATA_PROCESSOR_ROOT_NODE = "rmsFrom1CDownloaderDataProcessorSettings";

		public const string RMS_TO_1C_UPLOAD_PREPARE_WORKER_SETTINGS_NODE = "rmsTo1CUploadPrepareWorkerSettings";

		public const string RKEEPER_TO_1C_UPLOAD_PREPARE_WORKER_SETTINGS_NODE = "rKeeperTo1CUploadPrepareWorkerSettings";

		public const string _1C_FROM_RMS_DOWNLOADER_DATA_PROCESSOR_SETTINGS_NODE = "_1CFromRmsDownloaderDataProcessorSettings";

		public const string CRYPT_ON_PUBLISH = "cryptOnPublish";

		public const string RMS_CONNECTION = "iikoRMSConnection";

		public const string EXPORT_FOLDER = "exportFolder";

		public const string INTERMEDIATE_EXPORT_FOLDER = "intermediateExportFolder";
	}
}
