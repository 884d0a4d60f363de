/*
 * Holds static state that the rest of the installer shares: a root path, one archive description,
 * part counters and an optional output stream. It also declares the value types that describe that
 * archive and its entries.
 */
using System.IO;

namespace TRA_LanguageInstaller
{
    class Globals
    {
        public static string RootPath = "";
        public static BigFile MainArchive;
        public static uint NumOfOrgParts = 0;
        public static int NumOfNewParts = 0;
        public static FileStream NewPartFile = null;

        public struct BigFile
        {
            int numOfFiles;
            public int NumOfFiles
            {
                get { return numOfFiles; }
                set { numOfFiles = value; }
            }
            /// <summary>
            /// Both sizes come from NumOfFiles alone; with 3 files, HeaderSize is 60 and
            /// OffsetTableFileInfos is 12.
            /// </summary>
            public uint HeaderSize { get { return (uint)(this.NumOfFiles * 20); } }
            public uint OffsetTableFileInfos { get { return (uint)(NumOfFiles * 4); } }
            public uint[] fileIDs;
            public FileInfo[] fileInfos;
            public FileStream[] bigFilesStream;
        }
        public struct FileInfo
        {
            public uint size;
            public uint offset;
            public uint filter;
            public uint unknown;
        }
    }
}
