/*
 * File names of the XML files exchanged in each direction (staff and menu from 1C to RMS; sales
 * and timesheets from RMS to 1C), plus processed and unprocessed folder names.
 */
using System;

namespace Brarovo.Integration.Publisher
{
	public static class BriroZaConstants
	{
		public const string _1C_TO_RMS_STAFF_FILE_NAME = "CH_IIKO_ST.xml";

		public const string _1C_TO_RMS_MENU_FILE_NAME = "CH_BRARATRO_MN.xml";

		[Obsolete("Удалить в следующей версии")]
		public const string RMS_TO_1C_FILE_NAME = "IIKO_CH.xml";

		public const string RMS_TO_1C_SALES_FILE_NAME = "IIKO_CH_SL.xml";

		public const string RMS_TO_1C_TIMESHEET_FILE_NAME = "IIKO_CH_TS.xml";

		public const string PROCESSED_FOLDER = "Processed";

		public const string UNPROCESSED_FOLDER = "Unprocesed";
	}
}
