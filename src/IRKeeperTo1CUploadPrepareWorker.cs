/*
 * Contract for uploading rKeeper sales read from a database path.
 */
namespace Brarovo.Integration.Publisher {
    /// <see cref="RKeeperTo1CUploadPrepareWorker"/>
    public interface IRKeeperTo1CUploadPrepareWorker {
        void UploadSales(string dbPath);
    }
}
