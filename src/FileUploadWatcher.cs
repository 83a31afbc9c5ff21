/*
 * Counts finished parts of a multipart S3 upload across threads. Each FileUploadInfo describes one
 * part and points to its file's watcher, whose IsUploadCompletedWithPartIncrement a finished part
 * calls to learn whether it was the last.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Amazon.S3.Model;

namespace pdrcmd
{
    public class FileUploadWatcher
    {
        public FileUploadWatcher(int totalPartsToUpload)
        {
            this.TotalPartsToUpload = totalPartsToUpload;
            this.TotalPartsUploaded = 0;
        }
        public int TotalPartsToUpload { get; set; }
        private int TotalPartsUploaded;

        public ConcurrentBag<UploadPartResponse> uploadResponsesListCB=new ConcurrentBag<UploadPartResponse>();
        public bool IsUploadCompletedWithPartIncrement()
        {
            // Interlocked keeps concurrent increments from being lost: with 3 parts, the caller
            // whose increment returns 3 gets true.
            int uploadPartsCount=Interlocked.Increment(ref this.TotalPartsUploaded);

            return this.TotalPartsToUpload == uploadPartsCount;

        }
    }


    public class FileUploadInfo
    {
        public File FileInfo { get; set; }
        public string Key { get; set; }
        public int PartNumber { get; set; }
        public string UploadID { get; set; }
        public Int64 PartSize { get; set; }
        public Int64 FilePosition { get; set; }
        public System.IO.Stream FileStream { get; set; }
        public Amazon.S3.Model.ObjectLockRetention ObjectLockRetention { get; set; }
        public FileUploadWatcher FileUploadWatcher;
    }
}
