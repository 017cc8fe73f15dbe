// Stand-in for SharpGIS.UnZipper: reads a zip archive through System.IO.Compression.ZipArchive.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace SharpGIS
{
    public class UnZipper : IDisposable
    {
        private readonly ZipArchive m_archive;

        public UnZipper(Stream zipFileStream)
        {
            Stream source = zipFileStream;
            if (!zipFileStream.CanSeek)
            {
                source = new MemoryStream();
                zipFileStream.CopyTo(source);
                source.Position = 0;
            }
            m_archive = new ZipArchive(source, ZipArchiveMode.Read, true);
        }

        /// <summary>The paths of the files in the archive (folders left out), in archive order.</summary>
        public IEnumerable<string> FileNamesInZip
        {
            get
            {
                List<string> names = new List<string>();
                foreach (ZipArchiveEntry entry in m_archive.Entries)
                {
                    if (entry.Name.Length > 0) names.Add(entry.FullName);
                }
                return names;
            }
        }

        /// <summary>The unpacked file, or null when the archive has no such file.</summary>
        public Stream GetFileStream(string filename)
        {
            ZipArchiveEntry entry = m_archive.GetEntry(filename);
            if (entry == null) return null;
            MemoryStream ms = new MemoryStream();
            using (Stream s = entry.Open())
            {
                s.CopyTo(ms);
            }
            ms.Position = 0;
            return ms;
        }

        public void Dispose()
        {
            m_archive.Dispose();
        }
    }
}
