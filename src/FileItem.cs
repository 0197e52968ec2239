/*
 * View model for one row in a listing: a folder, a file or a share entry. Plain properties hold
 * values set once, while Name, SizeText, TypeText and Thumb raise PropertyChanged on every set so
 * bindings refresh when they are filled in later. The record constructor reads server fields
 * through PanApi.Str and chooses the folder or file key names by isDir.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

namespace MeldeZa.Wpf
{
    /// <summary>
    /// 列表里的一项（文件夹、文件或分享）。显示后还会变的 Name、SizeText、TypeText、Thumb 会通知界面。
    /// </summary>
    public class FileItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _name, _sizeText, _typeText;
        private ImageSource _thumb;

        public string Id { get; set; }
        public bool IsDir { get; set; }
        public long Size { get; set; }
        /// <summary>上传/创建时间，缩略图与预览缓存按它区分版本。</summary>
        public DateTime Time { get; set; }
        /// <summary>扩展名：小写、不带点。</summary>
        public string Ext { get; set; } = "";
        public bool IsImage { get; set; }
        public long Downloads { get; set; }
        public string ParentFolderId { get; set; }
        public string ModifiedText { get; set; }
        public string IconText { get; set; }
        public Brush IconBrush { get; set; }
        public Brush FolderMain { get; set; }
        public Brush FolderFlap { get; set; }
        public Brush FolderFill1 { get; set; }
        public Brush FolderFill2 { get; set; }

        // 分享列表的条目
        public string ShareUrl { get; set; }
        public string ShareFileId { get; set; }
        public string ShareFolderId { get; set; }
        public string FolderShareId { get; set; }
        public bool ShareIsDir { get; set; }

        /// <summary>
        /// These setters notify on every assignment, even when the value is unchanged.
        /// </summary>
        public string Name { get { return _name; } set { _name = value; Changed("Name"); } }
        public string SizeText { get { return _sizeText; } set { _sizeText = value; Changed("SizeText"); } }
        public string TypeText { get { return _typeText; } set { _typeText = value; Changed("TypeText"); } }
        public ImageSource Thumb { get { return _thumb; } set { _thumb = value; Changed("Thumb"); } }

        public FileItem() { }

        /// <summary>
        /// 由服务器列表里的一条原始记录构造：文件夹 {id, folderName, parentId, total_downloads, date_added…}，
        /// 文件 {id, filename, fileSize, extension, downloads, folderId, date_added…}。
        /// </summary>
        public FileItem(Dictionary<string, object> raw, bool isDir)
        {
            IsDir = isDir;
            Id = PanApi.Str(raw, "id");
            Name = PanApi.Str(raw, isDir ? "folderName" : "filename");
            ParentFolderId = PanApi.Str(raw, isDir ? "parentId" : "folderId");
            long n;
            // TryParse sets n to 0 on failure, so a missing or non-numeric count or size becomes
            // 0; the same n is reused for both values.
            long.TryParse(PanApi.Str(raw, isDir ? "total_downloads" : "downloads"), out n);
            Downloads = n;
            if (!isDir)
            {
                long.TryParse(PanApi.Str(raw, "fileSize"), out n);
                Size = n;
                Ext = PanApi.Str(raw, "extension").ToLowerInvariant();
            }
            // The first non-empty date key wins; if none is present, ModifiedText ends up as the
            // last key's empty value.
            foreach (string k in new[] { "date_added", "dateAdded", "uploadedDate", "uploaded_date", "date_updated", "dateUpdated" })
            {
                ModifiedText = PanApi.Str(raw, k);
                if (ModifiedText.Length > 0) break;
            }
            DateTime t;
            // The date is parsed with the current culture. An empty or unparsable date gives
            // DateTime.MinValue, whose ticks then become part of the item's cache file names.
            Time = DateTime.TryParse(ModifiedText, out t) ? t : DateTime.MinValue;
        }

        private void Changed(string name)
        {
            // The handler is copied first so an unsubscribe on another thread between the check
            // and the call cannot leave a null delegate.
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }
}
