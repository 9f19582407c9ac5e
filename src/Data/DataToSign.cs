using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.Data
{
    /// <summary>
    /// One document to sign: its content, its files, and the signatures made for them.
    /// </summary>
    public class DataToSign
    {
        public DataToSign(byte[] data, string batchId, int documentsCount)
        {
            Data = data;
            BatchID = batchId;
            DocumentsCount = documentsCount;
        }

        /// <summary>
        /// Text content is signed as its UTF-8 bytes.
        /// </summary>
        public DataToSign(string content, string batchId, int documentsCount)
            : this(content == null ? null : Encoding.UTF8.GetBytes(content), batchId, documentsCount)
        {
        }

        public byte[] Data { get; }
        public string BatchID { get; }
        public int DocumentsCount { get; }
        public DateTime Deadline { get; set; }
        public bool ShowSignDialog { get; set; } = true;
        public byte[] Signature { get; set; }
        public string KeyId { get; set; }
        public List<FileToSign> FilesToSign { get; } = new List<FileToSign>();
        public bool HasContent => Data != null;
        public bool HasFiles => FilesToSign.Count > 0;

        /// <summary>
        /// A file without an id from the server is known by its SHA-1.
        /// </summary>
        public void AppendFile(string fileName, MemoryStream stream, string fileId = null)
        {
            var file = new FileToSign { FileName = fileName, FileData = stream.ToArray() };
            file.Id = fileId ?? file.SHA1;
            FilesToSign.Add(file);
        }
    }

    public class FileToSign
    {
        public string Id { get; set; }
        public string FileName { get; set; }
        public byte[] FileData { get; set; }
        public byte[] Signature { get; set; }
        public string SHA1 => Utils.Fingerprint(FileData);
    }
}
