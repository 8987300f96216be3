/*
 * Serializable record of one processed file: its FileItem, the name of its file type and when the
 * record was made.
 */
using System;

using braratroWelveDexInterface;

using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Crypto;

namespace Brarovo.Integration.Publisher
{
  [Serializable]
  public sealed class RMSFrom1CDataProcessingItem
  {
    public FileItem FileItem { get; set; }
    public string FileTypeStr { get; set; }
    public DateTime ProcessingDate { get; set; }

    public RMSFrom1CDataProcessingItem()
    {
    }


    /// <summary>
    /// Stamps ProcessingDate with local time, not UTC, at construction.
    /// </summary>
    public RMSFrom1CDataProcessingItem( FileItem fileItem )
    {
        FileItem = fileItem;
        FileTypeStr = fileItem.FileType.Name;
        ProcessingDate = DateTime.Now;
    }
  }
}
