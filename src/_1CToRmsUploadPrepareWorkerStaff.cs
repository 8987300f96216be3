/*
 * Staff worker that picks files with RmsHelper.StaffMasks and replaces the base packing step. Each
 * file is copied into the temporary folder, decrypted when it reads as a crypto container or
 * copied unchanged otherwise. The whole folder is then zipped in memory with Zip1251.
 */
using braratroWelveDexInterface;
using braratroWelveDexIntegration;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Brarovo.Framework.Common.Crypto;

namespace Brarovo.Integration.Publisher
{
	public sealed class _1CToRmsUploadPrepareWorkerStaff : _1CToRmsUploadPrepareWorkerBase
	{
		public override string ExportFileName
		{
			get
			{
				return "CH_BRARATRO_ST.xml";
			}
		}

		protected override string[] Get1CToRmsFilesMasks()
		{
			return RmsHelper.StaffMasks;
		}

		public override string DisplayName
		{
			get { return "Выгрузка сотрудников из 1С КУТ/ЗУП в braratroRMS"; }
		}

		public override Type RelatedDataProcessorType { get { return typeof(RmsFrom1CDownloaderDataProcessorStaff); } }

		protected override byte[] GetUploadFilesContentCompressed(IEnumerable<Brarovo.Integration.FileInfoEx> files, CrypterBase crypter, string tempDir)
		{
			RmsHelper.CreateTempFolder(tempDir);
			foreach (var file in files)
			{
				// The copy keeps only the file name, so every file lands directly in tempDir.
				var tempFilePath = Path.Combine(tempDir, Path.GetFileName(file.Name));

				CryptoContainerInfo info;
				string message;
				// The file is decrypted when it reads as a container; otherwise it is copied
				// unchanged.
				if (CryptoContainerHelper.ReadContainer(file.Name, out info, out message))
				{
					var decryptedData = crypter.DecryptData(info.Data);
					File.WriteAllBytes(tempFilePath, decryptedData);
				}
				else
					File.Copy(file.Name, tempFilePath);
			}

			return Zip1251.ZipDirInMem(tempDir);
		}
	}
}
