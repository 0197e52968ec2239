// TEMPORARY: replaced at merge. Declarations of PanApi calls that the Operations and Transfers
// branches implement, so that the dialogs compile on this branch.
using System;

namespace MeldeZa
{
    public partial class PanApi
    {
        public class UploadTicket { public string Tracker; public long Offset; }

        public string GetDownloadUrl(string fileId) { throw new NotImplementedException(); }
        public ApiResult UrlUploadAdd(string url, string folderId) { throw new NotImplementedException(); }
        public ApiResult UrlUploadStatus(string id) { throw new NotImplementedException(); }
        public ApiResult Upload(string path, string folderId, long chunkSize, Action<long, long> progress, Func<bool> isCancelled,
            PanApi.UploadTicket ticket, Action<long> onChunkDone) { throw new NotImplementedException(); }
    }
}
