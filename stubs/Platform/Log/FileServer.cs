// Stand-in for the platform's file server (UpDownloadService, IFileServerService): keeps each uploaded file in a
// folder (setting FileServerFolder, default "fileserver") as <folder>/<file id>/<file name>, and returns its id.
using System;
using System.IO;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.Stubs;

namespace Kingdee.BOS.FileServer.Core
{
    public partial class FileUploadResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string FileId { get; set; }
        public long FileSize { get; set; }
    }
}

namespace Kingdee.BOS.FileServer.Core.Object
{
    public partial class TFileInfo
    {
        public string FileId { get; set; }
        public string FileName { get; set; }
        public Context CTX { get; set; }
        public bool Last { get; set; }
        public Stream Stream { get; set; }
    }
}

namespace Kingdee.BOS.FileServer.ProxyService
{
    public partial class UpDownloadService
    {
        /// <summary>Appends one chunk to the file: a null FileId starts a new file; Last gives its full size.</summary>
        public FileUploadResult UploadAttachment(TFileInfo fileInfo)
        {
            try
            {
                string fileId = string.IsNullOrEmpty(fileInfo.FileId) ? Guid.NewGuid().ToString("N") : fileInfo.FileId;
                string dir = Path.Combine(Settings.Folder("FileServerFolder", "fileserver"), fileId);
                if (!string.IsNullOrEmpty(fileInfo.FileId) && !Directory.Exists(dir))
                    return new FileUploadResult { Success = false, Message = "unknown file id " + fileInfo.FileId };
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, Path.GetFileName(fileInfo.FileName));
                using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write)) fileInfo.Stream.CopyTo(fs);
                return new FileUploadResult { Success = true, FileId = fileId, FileSize = new FileInfo(path).Length };
            }
            catch (Exception ex)
            {
                return new FileUploadResult { Success = false, Message = ex.Message };
            }
        }
    }
}

namespace Kingdee.BOS.Contracts.FileServer
{
    public partial interface IFileServerService
    {
        int GetFileStorgaeType(Context ctx);
    }

    /// <summary>The storage type: setting FileServer.StorageType (default 1, the file server).</summary>
    public partial class FileServerService : IFileServerService
    {
        public int GetFileStorgaeType(Context ctx) { return Settings.Get("FileServer.StorageType", 1); }
    }
}
