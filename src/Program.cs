/*
 * Installs or removes a translation in a game's multi-part archive: Main reads the game root, a
 * log path and a -p or -r switch, then runs DoPatching or UndoPatching. Patching loads the header
 * of part 0000 into Globals.MainArchive and saves that header to a backup file. Each import step
 * then either replaces a stored file whole or extracts it and rewrites text inside it, appends the
 * result to a new part file, and repoints that entry's offset and size in the header. The shared
 * state lives in Globals: the open part streams, the current new part and the count of new parts,
 * which the offset calculation depends on. The backup file marks the folder as patched, and
 * undoing writes it back over the header, while the new part numbers kept in the registry tell
 * which files to delete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.IO;
using Microsoft.Win32;

namespace TRA_LanguageInstaller
{
    internal partial class Program
    {   
        #region DATA_FILE_IMPORT_FUNCTIONS

        /// <summary>
        /// For each stream in the cinematic database, extracts that archive file to a temp file and
        /// copies it block by block into a second temp file, rebuilding every block that holds a
        /// subtitle, then imports the rebuilt file whole. A failure in one stream is logged and the
        /// loop moves on, so the other streams stay patched and only the final message changes.
        /// </summary>
        private static void ImportCinematicSubtitles()
        {
            LogConsoleAndFile("Importing cinematic's subtitles...", LogMsgType.Information);

            CineStreamDatabase db;
            // Loads all headers and texts before any archive work starts; an exception from here
            // is not caught in this method and propagates to the caller.
            OpenCSDatabase(out db);

            bool hasFailed = false;
            foreach (var e in db.cinematicStreams)
            {
                FileStream org = null;
                FileStream dst = null;
                MemoryStream ms = null;
                BinaryReader ir = null;
                uint fileHash = 0;
                uint filter = 0;
                int fileIndex = -1;

                try
                {
                    fileHash = e.hash;
                    filter = e.filter;
                    // Lookup by hash plus filter; -1 means no match, which is turned into an
                    // exception so the catch below logs it under this hash.
                    fileIndex = GetIndexOfFile(fileHash, filter);
                    if (fileIndex == -1)
                        throw new Exception(
                            String.Format("Couldn't find the file with hash '{0}' inside the archive",
                            fileHash.ToString("X")));

                    // Path.GetTempFileName already creates an empty file and FileMode.Create
                    // truncates it; the finally block deletes it by name after closing.
                    org = File.Open(Path.GetTempFileName(),
                                           FileMode.Create, FileAccess.ReadWrite);
                    // ExtractFromArchive leaves org rewound to position 0, which the first
                    // WriteFile below relies on.
                    ExtractFromArchive(org, fileIndex);

                    ir = new BinaryReader(org);
                    dst = File.Open(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite);
                    ms = new MemoryStream();

                    byte[] endChunk = null;
                    // Subtitles must be listed in ascending header offset order: each step copies
                    // from the current read position up to the next header, and an offset behind
                    // org.Position would wrap the unsigned length.
                    foreach (var s in e.cinematicSubtitles)
                    {
                        ms.SetLength(0);
                        string oSubtitle = null;
                        string nSubtitle = null;
                        int offsetToSubtitleStream = 0;
                        // A block whose header sits at byte 2048 keeps the first four bytes of its
                        // payload verbatim; every other block gets that field rewritten with the
                        // new payload size minus four.
                        bool toPatch = s.offsetOfHeaderStream != 2048;

                        // Copies the untouched bytes between the end of the previous block, or the
                        // file start, and this block's header.
                        WriteFile(org, dst, s.offsetOfHeaderStream - (uint)org.Position);
                        // The block header is 16 bytes: four skipped bytes, the payload length,
                        // then eight more skipped bytes; the payload is read whole into endChunk,
                        // leaving org just past the old block.
                        org.Position += 4;
                        int chunkLen = ir.ReadInt32();
                        org.Position += 8;
                        endChunk = ir.ReadBytes(chunkLen);

                        // offsetOfSubtitleStream is counted from the block header, so subtracting
                        // the 16-byte header gives its place inside endChunk, where a 32-bit byte
                        // length precedes the UTF-8 text.
                        offsetToSubtitleStream = (int)s.offsetOfSubtitleStream - 16;
                        oSubtitle = new string(Encoding.UTF8.GetChars(
                          endChunk, offsetToSubtitleStream + 4, BitConverter.ToInt32(endChunk, offsetToSubtitleStream)));
                        // Swaps the English text inside the stored multi-language string for the
                        // database text.
                        nSubtitle = ImportNewSubtitle(oSubtitle, s.subtitleText);

                        // The new payload length is the untouched prefix, the length field and the
                        // new text, rounded up to a multiple of 16; a prefix of 40 and a 23-byte
                        // text give 67, and (67 + 15) & ~15 yields 80.
                        chunkLen = offsetToSubtitleStream + 4 + Encoding.UTF8.GetByteCount(nSubtitle);
                        chunkLen = (chunkLen + 15) & ~15;
                        // Fixing the length first means the bytes not written below, the eight
                        // header bytes after the length and the tail after the text, stay zero
                        // instead of holding leftovers from the previous block.
                        ms.SetLength(16 + chunkLen);

                        // The rebuilt header starts with the value 1 instead of the first four
                        // bytes of the old header.
                        ms.Write(BitConverter.GetBytes((UInt32)1), 0, 4);
                        ms.Write(BitConverter.GetBytes(chunkLen), 0, 4);
                        ms.Position += 8;

                        if (!toPatch)
                            ms.Write(endChunk, 0, offsetToSubtitleStream);
                        else
                        {
                            // The first payload field becomes chunkLen - 4, the number of payload
                            // bytes after it; with chunkLen 80 it becomes 76.
                            ms.Write(BitConverter.GetBytes(chunkLen - 4), 0, 4);
                            ms.Write(endChunk, 4, offsetToSubtitleStream - 4);
                        }

                        ms.Write(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(nSubtitle)), 0, 4);
                        ms.Write(Encoding.UTF8.GetBytes(nSubtitle), 0, Encoding.UTF8.GetByteCount(nSubtitle));

                        // The rebuilt block takes the old block's place and may be longer or
                        // shorter, so later positions in dst differ from those in org; the
                        // database offsets still apply because they are matched against org.
                        dst.Write(ms.ToArray(), 0, (int)ms.Length);
                    }

                    // Copies whatever follows the last rebuilt block.
                    if (org.Length > org.Position)
                        WriteFile(org, dst, (uint)(org.Length - org.Position));

                    // ImportFile rewinds dst and appends it to the new part, so the old data in
                    // the archive stays where it is and only the header entry is redirected.
                    ImportFile(dst, fileIndex, (uint)dst.Length);
                }
                catch (Exception ex)
                {
                    LoggingSystem.LogWarningMessage("Couldn't import cinematic with hash '{0}'",
                      fileHash.ToString("X"));
                    LogExceptionInfo(ex);
                    hasFailed = true;
                }
                finally
                {
                    // The temp files are closed before deletion, and the name is taken from the
                    // stream before closing.
                    if (org != null)
                    {
                        var fn = org.Name;
                        org.Close();
                        File.Delete(fn);
                    }
                    if (dst != null)
                    {
                        var fn = dst.Name;
                        dst.Close();
                        File.Delete(fn);
                    }
                    if (ms != null)
                        ms.Close();
                }
            }


            // The step reports failure but does not throw, so DoPatching continues with the next
            // step and keeps the imports that succeeded.
            if (hasFailed)
                LogConsoleAndFile("Failed step. Check log for more details.", LogMsgType.Information);
            else
                LogConsoleAndFile("Done.", LogMsgType.Information);
        }

        #region CS_DATABASE
        
        /// <summary>
        /// In-memory form of the cinematic database: the stream count, the data offset field from
        /// its header, and one entry per stream.
        /// </summary>
        struct CineStreamDatabase
        {
            int numOfStreams;
            public int NumOfStreams
            {
                get { return numOfStreams; }
                // Setting the count resizes the array, so it must be set before cinematicStreams
                // is indexed; the elements are structs and are changed in place through the array
                // indexer, which a local copy or a List would not allow.
                set
                {
                    numOfStreams = value;
                    // Array.Resize creates the array when it is null and keeps existing elements
                    // when it grows.
                    Array.Resize(ref cinematicStreams, numOfStreams);
                }
            }

            public UInt32 dataOffset;
            public CinematicStream[] cinematicStreams;
        }

        /// <summary>
        /// One archive file to patch, found by its hash and filter, with the subtitles to rewrite
        /// in it.
        /// </summary>
        struct CinematicStream
        {
            public uint hash;
            public uint filter;

            int numOfSubtitles;
            public int NumOfSubtitles
            {
                get { return numOfSubtitles; }
                // Same rule as the stream count: setting NumOfSubtitles allocates
                // cinematicSubtitles before its entries are filled.
                set
                {
                    numOfSubtitles = value;
                    Array.Resize(ref cinematicSubtitles, numOfSubtitles);
                }
            }

            public CinematicSubtitle[] cinematicSubtitles;
        }

        /// <summary>
        /// Where one subtitle lives in the extracted file, plus the replacement text;
        /// sizeOfSubtitle is the UTF-8 byte count of that text in the database file.
        /// </summary>
        struct CinematicSubtitle
        {
            public uint offsetOfHeaderStream;
            public uint offsetOfSubtitleStream;
            public string subtitleText;
            public int sizeOfSubtitle;
        }

        /// <summary>
        /// Reads the cinematic database in two passes: first the tables of streams and subtitle
        /// positions with text sizes, then the texts in the same stream and subtitle order. The
        /// texts are read straight after the tables without seeking to dataOffset, so the file must
        /// store them right after the last table entry.
        /// </summary>
        static void OpenCSDatabase(out CineStreamDatabase db)
        {
            FileStream stream = null;

            try
            {
                db = new CineStreamDatabase();

                stream = File.Open(Globals.RootPath + Program.s_CSDatabase, FileMode.Open, FileAccess.Read);
                BinaryReader reader = new BinaryReader(stream);

                // The property setter allocates the stream array, and the loop bound below reads
                // the count back.
                db.NumOfStreams = reader.ReadInt32();
                db.dataOffset = reader.ReadUInt32();

                for (var streamIdx = 0; streamIdx < db.NumOfStreams; ++streamIdx)
                {
                    db.cinematicStreams[streamIdx].hash = reader.ReadUInt32();
                    db.cinematicStreams[streamIdx].filter = reader.ReadUInt32();
                    // Allocates this stream's subtitle array before its entries are read.
                    db.cinematicStreams[streamIdx].NumOfSubtitles = reader.ReadInt32();

                    for (var subIdx = 0; subIdx < db.cinematicStreams[streamIdx].NumOfSubtitles; ++subIdx)
                    {
                        db.cinematicStreams[streamIdx].cinematicSubtitles[subIdx].offsetOfHeaderStream = reader.ReadUInt32();
                        db.cinematicStreams[streamIdx].cinematicSubtitles[subIdx].offsetOfSubtitleStream = reader.ReadUInt32();
                        db.cinematicStreams[streamIdx].cinematicSubtitles[subIdx].sizeOfSubtitle = reader.ReadInt32();
                    }
                }

                for (var streamIdx = 0; streamIdx < db.NumOfStreams; ++streamIdx)
                {
                    for (var subIdx = 0; subIdx < db.cinematicStreams[streamIdx].NumOfSubtitles; ++subIdx)
                    {
                        // BinaryReader.ReadBytes returns fewer bytes at the end of the stream, so
                        // a short file gives a shorter text instead of an exception.
                        var subData = reader.ReadBytes(db.cinematicStreams[streamIdx].cinematicSubtitles[subIdx].sizeOfSubtitle);
                        db.cinematicStreams[streamIdx].cinematicSubtitles[subIdx].subtitleText =
                            new string(Encoding.UTF8.GetChars(subData, 0, subData.Length));
                    }
                }
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Parallel arrays: the file at index i of s_Filenames is imported under the hash at the
        /// same index of s_FilenameHashs.
        /// </summary>
        static string[] s_Filenames = { "FMVID.bin" };
        static UInt32[] s_FilenameHashs = { 0xD1AE3E3E };

        #endregion

        /// <summary>
        /// Copies each listed file from the game root into the archive whole; when no header entry
        /// matches its hash with filter uint.MaxValue, a new entry is added first. Per-file errors
        /// are logged and the loop continues.
        /// </summary>
        static void ImportFMVSubtitles()
        {
            FileStream fs = null;

            bool toPrintWarning = false;
            LogConsoleAndFile("Importing FMVs' subtitles...", LogMsgType.Information);
            for (int i = 0; i < s_Filenames.Length; ++i)
            {
                try
                {
                    fs = File.Open(Globals.RootPath + s_Filenames[i], FileMode.Open, FileAccess.Read);

                    uint fileHash = s_FilenameHashs[i];
                    int fileIndex = GetIndexOfFile(fileHash, uint.MaxValue);
                    if (fileIndex == -1)
                        fileIndex = ImportNewHashAndLocale(fileHash, uint.MaxValue);

                    ImportFile(fs, fileIndex, (uint)fs.Length);
                }
                catch (Exception ex)
                {
                    LoggingSystem.LogWarningMessage("Couldn't import file '{0}' to archive.", s_Filenames[i]);
                    LogExceptionInfo(ex);
                    toPrintWarning = true;
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
            }


            if (toPrintWarning)
                LogConsoleAndFile("Failed step. Check log for more details.", LogMsgType.Information);
            else
                LogConsoleAndFile("Done.", LogMsgType.Information);
        }


        /// <summary>
        /// Replaces the archive file with a fixed hash and filter uint.MaxValue by the whole font
        /// file from the game root. It has no catch, so any failure propagates to DoPatching, which
        /// rolls the patch back.
        /// </summary>
        static void ImportFont()
        {
            FileStream fs = null;

            try
            {
                LogConsoleAndFile("Importing the font file...", LogMsgType.Information);

                int fileIndex = GetIndexOfFile(0x625B0E2D, uint.MaxValue);
                if (fileIndex == -1)
                    throw new Exception("Failed to obtain the ID and index to add the file now or it doesn't exist in the archive");

                fs = new FileStream(Globals.RootPath + s_FontFile, FileMode.Open, FileAccess.Read);
                ImportFile(fs, fileIndex, (uint)fs.Length);
                LogConsoleAndFile("Done.", LogMsgType.Information);
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }

        /// <summary>
        /// Replaces one entry inside a DRM container stored in the archive. The container is
        /// extracted to a temp file, and the description file supplies a 20-byte entry header
        /// followed by the entry's new data. The matching entry's table record and data are
        /// overwritten in the temp file, and the result is appended to the new part with the header
        /// entry repointed. Any failure propagates, which makes DoPatching roll back.
        /// </summary>
        static void ImportFontDescription()
        {
            FileStream fnt = null, fntlist = null;
            string fn = null;
            try
            {
                LogConsoleAndFile("Importing the font description...", LogMsgType.Information);
                int iFontList = GetIndexOfFile(0xB3AAAFD6, uint.MaxValue);
                if (iFontList == -1)
                    throw new Exception("Failed to obtain the ID and index to add the file now or it doesn't exist in the archive");

                fn = Path.GetTempFileName();
                fnt = File.Open(fn, FileMode.Create, FileAccess.ReadWrite);
                // The temp copy is read and written in place through srnt and swnt, which share
                // the stream's single position.
                ExtractFromArchive(fnt, iFontList);

                fntlist = File.Open(Globals.RootPath + Program.s_FontDescriptionFile, FileMode.Open, FileAccess.Read);

                BinaryReader srlist = new BinaryReader(fntlist), srnt = new BinaryReader(fnt);
                BinaryWriter swnt = new BinaryWriter(fnt);

                List<DrmEntryHeader> drmEntries;
                // GetDrmEntryList leaves the reader just after the table, at 8 + 20 × count, which
                // is where the first entry's data begins.
                GetDrmEntryList(srnt, out drmEntries);

                int drmEnt = drmEntries.Count;

                DrmEntryHeader drmEntry;
                // The description file starts with a header in the same layout as a table record,
                // and the replacement data runs from there to its end.
                drmEntry.DataSize = srlist.ReadUInt32();
                drmEntry.Type = srlist.ReadByte();
                drmEntry.Flag = srlist.ReadByte();
                drmEntry.Dummy = srlist.ReadUInt16();
                drmEntry.RefHeader = srlist.ReadUInt32();
                drmEntry.Id = srlist.ReadUInt32();
                drmEntry.LangId = srlist.ReadUInt32();


                int drmEntIdx = -1;
                // drmTblOff tracks the table record and drmDataOff the data of entry i; records
                // start at byte 8, after the four-byte field and the count.
                long drmDataOff = srnt.BaseStream.Position;
                long drmTblOff = 8;

                for (int i = 0; i < drmEnt; ++i)
                {
                    // An entry matches on Id, Type and LangId together, and the first match wins.
                    if (drmEntry.Id == drmEntries[i].Id &&
                      drmEntry.Type == drmEntries[i].Type &&
                      drmEntry.LangId == drmEntries[i].LangId)
                    {
                        drmEntIdx = i;
                        break;
                    }

                    // Each entry's stored span is DataSize plus eight bytes per reference; with
                    // three records, data starts at 68, and an entry with DataSize 100 and
                    // RefHeader 0x300 (three references) puts the next entry's data at 68 + 100 +
                    // 24 = 192.
                    drmTblOff += 20;
                    drmDataOff += drmEntries[i].DataSize;
                    drmDataOff += drmEntries[i].GetReferenceCount() * 8;
                }

                if (drmEntIdx < 0)
                    throw new Exception("Couldn't find the font description DRM entry in it's archive");

                // Size of the old entry including its references, used to find where the following
                // entries' data begins.
                uint dataSz = drmEntries[drmEntIdx].DataSize + drmEntries[drmEntIdx].GetReferenceCount() * 8;

                // Overwrites the table record in place; the fields are written in the same order
                // GetDrmEntryList reads them.
                fnt.Position = drmTblOff;
                swnt.Write(drmEntry.DataSize);
                swnt.Write(drmEntry.Type);
                swnt.Write(drmEntry.Flag);
                swnt.Write(drmEntry.Dummy);
                swnt.Write(drmEntry.RefHeader);
                swnt.Write(drmEntry.Id);
                swnt.Write(drmEntry.LangId);

                fnt.Position = drmDataOff + dataSz;
                // Saves everything after the old entry before it is overwritten, because the new
                // data can be longer.
                byte[] drmData = srnt.ReadBytes((int)(fnt.Length - fnt.Position));

                fnt.Position = drmDataOff;
                // Writes the rest of the description file, which is the new data after its header,
                // then puts the saved tail right after it, shifting later entries by the size
                // difference.
                swnt.Write(srlist.ReadBytes((int)(fntlist.Length - fntlist.Position)));
                swnt.Write(drmData);

                // The same sequence as ImportFile, done inline: choose a part with room, point the
                // entry at that part's current end, record the size, then append the data padded
                // to 2048.
                CreateNewPartIfNeeded((uint)fnt.Length);
                ImportNewOffset(iFontList);
                ImportNewSize(iFontList, (uint)fnt.Length);
                fnt.Position = 0;
                WriteWithPadding(fnt, Globals.NewPartFile, 2048);
                LogConsoleAndFile("Done.", LogMsgType.Information);
            }
            finally
            {
                if (fntlist != null)
                    fntlist.Close();
                if (fnt != null)
                {
                    // fnt is only non-null after fn was set, so there is a name to delete.
                    fnt.Close();
                    File.Delete(fn);
                }
            }
        }

        #region IG_DATABASE

        /// <summary>
        /// One archive file holding a DRM container, found by hash, with the cinematic entries
        /// inside it to rewrite.
        /// </summary>
        struct InteractiveDrm
        {
            public UInt32 Hash;
            public List<InteractiveCine> Cines;
        }

        /// <summary>
        /// A cinematic stored as an entry of that container: its index in the container's table and
        /// the byte offset of its data in the container.
        /// </summary>
        struct InteractiveCine
        {
            public Int32 DrmTblCineIdx;
            public UInt32 DrmDataCineOff;
            public List<InteractiveSub> Subs;
        }

        /// <summary>
        /// One subtitle block within that cinematic's data, with offsets counted from the start of
        /// the cinematic data, plus the replacement text.
        /// </summary>
        struct InteractiveSub
        {
            public uint BlockOff;
            public uint SubtitleOff;
            public String Text;
        }

        /// <summary>
        /// Reads a nested table: the container count and the start of the string data, then for
        /// each container its hash and cinematics, for each cinematic its table index, data offset
        /// and subtitles, and for each subtitle two offsets and a text size. Texts are packed back
        /// to back from strOff in the order the subtitles appear, so each text is read by seeking
        /// there and then returning to the table.
        /// </summary>
        static void OpenInteractiveCSDatabase(out List<InteractiveDrm> drms)
        {
            FileStream stream = null;

            try
            {
                drms = new List<InteractiveDrm>();

                stream = File.Open(Globals.RootPath + Program.s_IGDatabase, FileMode.Open, FileAccess.Read);
                BinaryReader reader = new BinaryReader(stream);

                Int32 drmCnt = reader.ReadInt32();
                UInt32 strOff = reader.ReadUInt32();


                UInt32 offToStrData = 0;
                for (var drmIdx = 0; drmIdx < drmCnt; ++drmIdx)
                {
                    InteractiveDrm drm;
                    drm.Hash = reader.ReadUInt32();

                    var cineCnt = reader.ReadInt32();

                    drm.Cines = new List<InteractiveCine>(cineCnt);
                    for (var cineIdx = 0; cineIdx < cineCnt; ++cineIdx)
                    {
                        InteractiveCine cine;
                        cine.DrmTblCineIdx = reader.ReadInt32();
                        cine.DrmDataCineOff = reader.ReadUInt32();

                        var subCnt = reader.ReadInt32();
                        cine.Subs = new List<InteractiveSub>(subCnt);

                        for (var subIdx = 0; subIdx < subCnt; ++subIdx)
                        {
                            InteractiveSub sub;
                            sub.BlockOff = reader.ReadUInt32();
                            sub.SubtitleOff = reader.ReadUInt32();

                            var subSz = reader.ReadUInt32();
                            var offBkp = reader.BaseStream.Position;
                            // The running offset is not reset per container or cinematic; texts of
                            // 10 and 14 bytes are read at strOff and strOff + 10.
                            reader.BaseStream.Position = strOff + offToStrData;

                            var subData = reader.ReadBytes((int)subSz);
                            sub.Text = Encoding.UTF8.GetString(subData, 0, (int)subSz);
                            offToStrData += subSz;

                            // Returns to the table so the next record is read after this one.
                            reader.BaseStream.Position = offBkp;
                            cine.Subs.Add(sub);
                        }

                        drm.Cines.Add(cine);
                    }


                    drms.Add(drm);
                }
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// For each container in the interactive database, extracts it, rebuilds the listed
        /// cinematic entries with new subtitles into separate temp files, and writes a new
        /// container. The new container keeps every old record and all old data, and appends a
        /// record and the data for each rebuilt cinematic. Each rebuilt cinematic's old record
        /// keeps its data but gets its Id raised by 99, while the appended copy keeps the old Id
        /// with the new size. Failures are logged per container.
        /// </summary>
        static void ImportInteractiveCS()
        {
            LogConsoleAndFile("Importing in-game's cinematic subtitles...", LogMsgType.Information);

            List<InteractiveDrm> db;
            OpenInteractiveCSDatabase(out db);


            bool hasFailed = false;
            foreach (var toImportFile in db)
            {
                uint fileHash = toImportFile.Hash, filter = uint.MaxValue;
                int fileIndex = -1;

                FileStream org = null, dst = null, dstOrg = null;
                MemoryStream ms = null;
                List<FileStream> newCineList = null;

                try
                {
                    fileIndex = GetIndexOfFile(fileHash, filter);
                    if (fileIndex == -1)
                        throw new Exception(
                          String.Format("Couldn't find the file with hash '{0}' inside the archive",
                            fileHash.ToString("X")));


                    org = File.Open(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite);
                    ExtractFromArchive(org, fileIndex);

                    var srorg = new BinaryReader(org);

                    dstOrg = null;
                    dst = null;
                    ms = new MemoryStream();


                    // Holds each rebuilt cinematic in Cines order; the finally block at the end
                    // closes and deletes them.
                    newCineList = new List<FileStream>(toImportFile.Cines.Count);
                    foreach (var drmCin in toImportFile.Cines)
                    {
                        try
                        {
                            dstOrg = File.Open(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite);

                            // The table record of entry i starts at 8 + 20 × i and its first field
                            // is DataSize, so this reads the cinematic's size; index 2 reads at
                            // 48.
                            org.Position = 8 + 20 * drmCin.DrmTblCineIdx;
                            var sz = srorg.ReadUInt32();

                            // DrmDataCineOff is the absolute offset of the cinematic's data in the
                            // extracted container.
                            org.Position = drmCin.DrmDataCineOff;
                            WriteFile(org, dstOrg, sz);

                            // Read whole and write up cin.
                            dstOrg.Position = 0;
                            var srcCin = new BinaryReader(dstOrg);
                            dst = File.Open(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite);

                            byte[] endChunk = null;
                            foreach (var subtitle in drmCin.Subs)
                            {
                                ms.SetLength(0);
                                string oSubtitle = null;
                                string nSubtitle = null;
                                int offsetToSubtitleStream = 0;
                                // Same rule as the cinematic step, but applied within the
                                // cinematic's own data: a block at 2048 keeps its first payload
                                // field.
                                bool toPatch = subtitle.BlockOff != 2048;

                                // Offsets are relative to dstOrg, which holds only this cinematic,
                                // and must ascend.
                                WriteFile(dstOrg, dst, subtitle.BlockOff - (uint)dstOrg.Position);
                                dstOrg.Position += 4;
                                int chunkLen = srcCin.ReadInt32();
                                dstOrg.Position += 8;
                                endChunk = srcCin.ReadBytes(chunkLen);

                                offsetToSubtitleStream = (int)subtitle.SubtitleOff - 16;
                                oSubtitle = new string(Encoding.UTF8.GetChars(
                                  endChunk, offsetToSubtitleStream + 4, BitConverter.ToInt32(endChunk, offsetToSubtitleStream)));

                                nSubtitle = ImportNewSubtitle(oSubtitle, subtitle.Text);

                                chunkLen = offsetToSubtitleStream + 4 + Encoding.UTF8.GetByteCount(nSubtitle);
                                chunkLen = (chunkLen + 15) & ~15;
                                ms.SetLength(16 + chunkLen);

                                ms.Write(BitConverter.GetBytes((UInt32)1), 0, 4);
                                ms.Write(BitConverter.GetBytes(chunkLen), 0, 4);
                                ms.Position += 8;

                                if (!toPatch)
                                    ms.Write(endChunk, 0, offsetToSubtitleStream);
                                else
                                {
                                    ms.Write(BitConverter.GetBytes(chunkLen - 4), 0, 4);
                                    ms.Write(endChunk, 4, offsetToSubtitleStream - 4);
                                }

                                ms.Write(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(nSubtitle)), 0, 4);
                                ms.Write(Encoding.UTF8.GetBytes(nSubtitle), 0, Encoding.UTF8.GetByteCount(nSubtitle));

                                dst.Write(ms.ToArray(), 0, (int)ms.Length);
                            }
                            
                            if (dstOrg.Length > dstOrg.Position)
                                WriteFile(dstOrg, dst, (uint)(dstOrg.Length - dstOrg.Position));
                            // Rewound and flushed so the container writer below can copy it from
                            // the start; it stays open until the outer finally.
                            dst.Position = 0;
                            dst.Flush();
                            newCineList.Add(dst);
                        }
                        finally
                        {
                            // Only the extracted cinematic is removed here; the rebuilt dst lives
                            // on in newCineList.
                            if (dstOrg != null)
                            {
                                var fn = dstOrg.Name;
                                dstOrg.Close();
                                File.Delete(fn);
                            }
                        }
                    }

                    List<DrmEntryHeader> drmEntries;
                    // Reads the table again from org; GetDrmEntryList seeks to byte 4 itself.
                    GetDrmEntryList(srorg, out drmEntries);



                    int cineIdx = 0;
                    foreach (var drmCin in toImportFile.Cines)
                    {
                        // Only the record at DrmTblCineIdx matches, so each cinematic whose index
                        // is inside the table adds exactly one record, and cineIdx pairs Cines
                        // order with newCineList order. Records appended here lie beyond the old
                        // count and fail the index test.
                        for (var drmEntIdx = 0; drmEntIdx < drmEntries.Count; ++drmEntIdx)
                        {
                            if (drmEntIdx != drmCin.DrmTblCineIdx)
                                continue;

                            // d is a copy of the struct, so the list element must be assigned to
                            // change the stored record.
                            var d = drmEntries[drmEntIdx];
                            var dsz = d.DataSize;
                            d.DataSize = (uint)newCineList[cineIdx].Length;
                            // Appended record: the old fields with the rebuilt size.
                            drmEntries.Add(d);

                            // The old record gets Id + 99 and keeps its old size, so its data
                            // still lines up with the unchanged data area.
                            d.Id += 99;
                            d.DataSize = dsz;
                            drmEntries[drmEntIdx] = d;

                            cineIdx++;
                        }
                    }



                    dstOrg = null;
                    try
                    {
                        dstOrg = File.Open(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite);
                        var swdstOrg = new BinaryWriter(dstOrg);
                        // The new container starts with the fixed value 14 and the grown record
                        // count, followed by every record.
                        swdstOrg.Write((UInt32)14);
                        swdstOrg.Write(drmEntries.Count);

                        foreach (var drm in drmEntries)
                        {
                            swdstOrg.Write(drm.DataSize);
                            swdstOrg.Write(drm.Type);
                            swdstOrg.Write(drm.Flag);
                            swdstOrg.Write(drm.Dummy);
                            swdstOrg.Write(drm.RefHeader);
                            swdstOrg.Write(drm.Id);
                            swdstOrg.Write(drm.LangId);
                        }

                        // drmEntries.Count - newCineList.Count is the old record count, so this
                        // skips the old header and table and copies all old data unchanged; 5 old
                        // records and 2 rebuilt ones give 7 records, and copying starts at 8 + 20
                        // × 5 = 108.
                        org.Position = 8 + 20 * (drmEntries.Count - newCineList.Count);
                        WriteFile(org, dstOrg, (uint)(org.Length - org.Position));

                        // The rebuilt data goes at the end in the same order as the appended
                        // records.
                        foreach (var nc in newCineList)
                            WriteFile(nc, dstOrg, (uint)nc.Length);


                        // ImportFile appends the new container to the new part and repoints the
                        // header entry for fileIndex.
                        ImportFile(dstOrg, fileIndex, (uint)dstOrg.Length);
                    }
                    finally
                    {
                        if (dstOrg != null)
                        {
                            var fn = dstOrg.Name;
                            dstOrg.Close();
                            File.Delete(fn);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LoggingSystem.LogWarningMessage("Couldn't import interactive cinematics '{0}'",
                      fileHash.ToString("X"));
                    LogExceptionInfo(ex);
                    hasFailed = true;
                }
                finally
                {
                    if (org != null)
                    {
                        var fn = org.Name;
                        org.Close();
                        File.Delete(fn);
                    }
                    if (ms != null)
                        ms.Close();
                    if (newCineList != null)
                    {
                        foreach (var nc in newCineList)
                        {
                            var fn = nc.Name;
                            nc.Close();
                            File.Delete(fn);
                        }
                    }
                }
            }


            if (hasFailed)
                LogConsoleAndFile("Failed step. Check log for more details.", LogMsgType.Information);
            else
                LogConsoleAndFile("Done.", LogMsgType.Information);
        }

        #endregion

        /// <summary>
        /// Replaces the archive file with a fixed hash and filter by the localized table file from
        /// the game root; failures propagate and cause a rollback.
        /// </summary>
        static void ImportLocalTable()
        {
            FileStream fs = null;
            try
            {
                LogConsoleAndFile("Importing the localised resources...", LogMsgType.Information);

                int fileIndex = GetIndexOfFile(0x7CD333D3, 0xffffffe1);
                if (fileIndex == -1)
                    throw new Exception("Failed to obtain the ID and index to add the file now or it doesn't exist in the archive");

                fs = new FileStream(Globals.RootPath + s_LocalizedTable, FileMode.Open, FileAccess.Read);
                ImportFile(fs, fileIndex, (uint)fs.Length);
                LogConsoleAndFile("Done.", LogMsgType.Information);
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
        }
        #endregion

        /// <summary>
        /// Expects the game root and the log path, then optionally -p to patch or -r to unpatch,
        /// and optionally -nolog. File logging starts only when a third argument is present and the
        /// fourth is not -nolog. The exit code is 1 only when patching or unpatching runs to the
        /// end; an already patched folder, nothing to unpatch, another switch, an error or a wrong
        /// folder all give 0.
        /// </summary>
        static void Main(string[] args)
        {
            Console.InputEncoding = Encoding.UTF8;
            Console.OutputEncoding = Encoding.UTF8;
            int retCode = 0;

            // Fewer than two arguments print the usage and leave the exit code at its default.
            if (args.Length < 2)
            {
                Console.WriteLine("Call with two string arguments, first for the game's root path " +
                  "and second to a path where log file will be saved.");
                return;
            }

            string rootGamePath = args[0];
            string logPath = args[1];
            string patchArg = string.Empty;

            if (string.IsNullOrEmpty(rootGamePath) ||
              string.IsNullOrEmpty(logPath)) // Invalid args.
                return;

            if (args.Length > 2)
            {
                patchArg = args[2];

                if (args.Length < 4 || args[3] != "-nolog") // Enable logging unless it was turned off.
                    LoggingSystem.EnableLogging(logPath);
            }

            LogSystemInfo();
            var prevColor = Console.ForegroundColor;
            // ResetGlobals must run before IsGameFolder, because the folder test reads
            // Globals.RootPath.
            ResetGlobals(rootGamePath);

            // The folder counts as the game's when its executable exists under the root path.
            if (IsGameFolder())
            {
                LogGameInfo();
                LoggingSystem.LogMessage("{0}", true);
                LoggingSystem.LogMessage("Patch parameters:");

                try
                {
                    // With no third argument patchArg is empty and no case matches, so only the
                    // information is logged.
                    switch (patchArg)
                    {
                        case "-p":
                            if (IsAlreadyPatched())
                            {
                                Console.ForegroundColor = ConsoleColor.Yellow;
                                LogConsoleAndFile("Already patched.", LogMsgType.Warning);
                                retCode = 0;
                                break;
                            }

                            DoPatching();
                            retCode = 1;
                            break;

                        case "-r":
                            if (!IsAlreadyPatched())
                            {
                                Console.ForegroundColor = ConsoleColor.Yellow;
                                LogConsoleAndFile("Nothing to unpatch.", LogMsgType.Warning);
                                retCode = 0;
                                break;
                            }

                            UndoPatching();
                            retCode = 1;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Errors from DoPatching arrive here after it has already rolled back; errors
                    // from UndoPatching arrive without any rollback.
                    Console.ForegroundColor = ConsoleColor.Red;
                    LogConsoleAndFile("ERROR: {0}", ex.Message, LogMsgType.Error);
                    LogExceptionInfo(ex);

                    retCode = 0;
                }
            }
            else
            {
                LogConsoleAndFile("ERROR: Invalid game path: {0}", rootGamePath, LogMsgType.Error);
                retCode = 0;
            }

            // Logging is stopped and the console color restored on every path that passes the
            // argument checks.
            LoggingSystem.DisableLogging();
            Console.ForegroundColor = prevColor;
            Environment.ExitCode = retCode;
        }

        /// <summary>
        /// Each console line is delayed by 100 ms before it is written.
        /// </summary>
        static void WaitAndWriteToConsole(string msg)
        {
            Thread.Sleep(100);
            Console.WriteLine(msg);
        }
        static void WaitAndWriteToConsole(string format, string msg)
        {
            Thread.Sleep(100);
            Console.WriteLine(format, msg);
        }

        /// <summary>
        /// Writes to the console, then to the log at the level chosen by logMsgType; a level not
        /// listed goes to the console only.
        /// </summary>
        static void LogConsoleAndFile(string format, string msg, LogMsgType logMsgType)
        {
            WaitAndWriteToConsole(format, msg);

            switch (logMsgType)
            {
                case LogMsgType.Error: LoggingSystem.LogErrorMessage(format, msg); break;
                case LogMsgType.Information: LoggingSystem.LogInformationMessage(format, msg); break;
                case LogMsgType.Warning: LoggingSystem.LogWarningMessage(format, msg); break;
                case LogMsgType.General: LoggingSystem.LogMessage(format, msg); break;
            }
        }
        static void LogConsoleAndFile(string msg, LogMsgType logMsgType)
        {
            WaitAndWriteToConsole(msg);

            switch (logMsgType)
            {
                case LogMsgType.Error: LoggingSystem.LogErrorMessage(msg); break;
                case LogMsgType.Information: LoggingSystem.LogInformationMessage(msg); break;
                case LogMsgType.Warning: LoggingSystem.LogWarningMessage(msg); break;
                case LogMsgType.General: LoggingSystem.LogMessage(msg); break;
            }
        }

        #region DRM utilities

        /// <summary>
        /// One 20-byte table record of a DRM container: a 4-byte size, two single bytes, a 2-byte
        /// field, then three 4-byte fields, read and written in this order everywhere.
        /// </summary>
        struct DrmEntryHeader
        {
            public UInt32 DataSize;
            public Byte Type;
            public Byte Flag;
            public UInt16 Dummy;
            public UInt32 RefHeader;
            public UInt32 Id;
            public UInt32 LangId;

            /// <summary>
            /// The reference count is stored above the low byte of RefHeader; 0x512 gives 5, and
            /// each reference adds eight bytes to the entry's stored span.
            /// </summary>
            public uint GetReferenceCount()
            {
                return RefHeader >> 8;
            }
        }

        /// <summary>
        /// Reads the record count at byte 4, then that many 20-byte records, leaving the stream
        /// just after the table. A negative count throws; a count beyond the file's end makes
        /// BinaryReader throw at end of stream.
        /// </summary>
        static void GetDrmEntryList(BinaryReader br, out List<DrmEntryHeader> entries)
        {
            if (br == null)
                throw new ArgumentNullException("br");

            br.BaseStream.Position = 4;
            int drmCount = br.ReadInt32();

            if (drmCount < 0)
                throw (new Exception("DRM drm count should be positive."));

            entries = new List<DrmEntryHeader>(drmCount);

            for (int i = 0; i < drmCount; ++i)
            {
                DrmEntryHeader drmEntry;
                drmEntry.DataSize = br.ReadUInt32();
                drmEntry.Type = br.ReadByte();
                drmEntry.Flag = br.ReadByte();
                drmEntry.Dummy = br.ReadUInt16();
                drmEntry.RefHeader = br.ReadUInt32();
                drmEntry.Id = br.ReadUInt32();
                drmEntry.LangId = br.ReadUInt32();

                entries.Add(drmEntry);
            }
        }

        #endregion

        #region ARCHIVE_IMPORT_UTILITIES

        /// <summary>
        /// Opens the next part file, named by the root prefix and a four-digit number following the
        /// old and earlier new parts; with 3 old parts and no new ones it creates number 0003.
        /// FileMode.Create truncates a file of that name left from before.
        /// </summary>
        static void CreateNewPart()
        {
            int numOfOrgParts = Globals.MainArchive.bigFilesStream.Length;
            int numOfNewParts = Globals.NumOfNewParts;
            string path = Globals.RootPath + s_RootBfPrefix + (numOfOrgParts + numOfNewParts).ToString("D4");

            LogConsoleAndFile("Creating new part...", LogMsgType.Information);
            Globals.NewPartFile = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
            Globals.NumOfNewParts++;
            LogConsoleAndFile("Done.", LogMsgType.Information);
        }

        /// <summary>
        /// Opens the first new part on demand, and starts another when adding fileSize would take
        /// the current one past 157286400 bytes, the same per-part span ExtractFromArchive and
        /// ImportNewOffset use to map offsets to parts.
        /// </summary>
        static void CreateNewPartIfNeeded(uint fileSize)
        {
            if (Globals.NewPartFile == null)
                CreateNewPart();
            else if (Globals.NewPartFile.Length + fileSize > 157286400)
            {
                Globals.NewPartFile.Close();
                CreateNewPart();
            }
        }

        /// <summary>
        /// Order matters: a part with room is chosen first because ImportNewOffset derives the
        /// offset from the current new part's length, and the data is written after the offset is
        /// taken so it lands there. Padding to 2048 keeps the next file's start on a 2048-byte
        /// boundary, which the offset units require.
        /// </summary>
        static void ImportFile(FileStream stream, int fileIndex, uint size)
        {
            CreateNewPartIfNeeded(size);
            ImportNewOffset(fileIndex);
            ImportNewSize(fileIndex, size);
            stream.Position = 0;
            WriteWithPadding(stream, Globals.NewPartFile, 2048);
        }

        /// <summary>
        /// Offsets are stored in 2048-byte units over all parts laid end to end, each part spanning
        /// 157286400 bytes; offset 76801 gives byte 157288448, which is part 1 at byte 2048. The
        /// copy reads only from that part and rewinds outputFile for the caller.
        /// </summary>
        static void ExtractFromArchive(FileStream outputFile, int fileIndex)
        {
            UInt64 fileOffset = Globals.MainArchive.fileInfos[fileIndex].offset * 2048UL;
            int archiveId = (int)(fileOffset / 157286400UL);
            fileOffset = fileOffset % 157286400UL;

            Globals.MainArchive.bigFilesStream[archiveId].Seek((long)fileOffset, SeekOrigin.Begin);
            WriteFile(Globals.MainArchive.bigFilesStream[archiveId], outputFile, Globals.MainArchive.fileInfos[fileIndex].size);

            outputFile.Position = 0;
        }

        /// <summary>
        /// The single-text form wraps the text in a list, so only the first English entry is
        /// replaced.
        /// </summary>
        static string ImportNewSubtitle(string archiveSub, string englishOnlySub)
        {
            return ImportNewSubtitle(archiveSub, new[] { englishOnlySub }.ToList());
        }

        /// <summary>
        /// The stored string is a sequence of name and text fields, each ending with '\r'. For the
        /// k-th new text, the scan counts fields named English from the start and replaces the text
        /// of the (k+1)-th one, so several texts for one block fill the English entries in order.
        /// For example "English\rHello\rFrench\rBonjour\r" with "Hi" becomes
        /// "English\rHi\rFrench\rBonjour\r", replacing 5 characters at index 8.
        /// </summary>
        static string ImportNewSubtitle(string archiveSub, List<string> englishOnlySubs)
        {
            int indexMatched = -1;
            int size = -1;
            string orgSub = String.Empty;

            for (int newSubIdx = 0; newSubIdx < englishOnlySubs.Count; ++newSubIdx)
            {
                int matchCount = 0;

                // i walks a name and then its text; after each pair the loop's ++i steps over the
                // text's closing '\r'.
                for (int i = 0; i < archiveSub.Length; ++i)
                {
                    orgSub = String.Empty;
                    size = 0;

                    for (; archiveSub[i] != '\r'; ++i)
                        orgSub += archiveSub[i];
                    i++;

                    if (orgSub == "English")
                    {
                        indexMatched = i;

                        for (; archiveSub[i] != '\r'; ++i)
                            size++;

                        // Stops at the English field whose order equals newSubIdx; earlier English
                        // fields are only counted.
                        if (matchCount++ == newSubIdx)
                            break;
                    }
                    else
                    {
                        for (; archiveSub[i] != '\r'; ++i)
                            ;
                    }
                }

                // The scan for the next text runs on the updated string, and it finds fields by
                // their delimiters, so a length change from an earlier replacement does not affect
                // it.
                archiveSub = archiveSub.Remove(indexMatched, size).Insert(indexMatched, englishOnlySubs[newSubIdx]);
            }

            return archiveSub;
        }


        /// <summary>
        /// Writes the offset field of header entry fileIndex in part 0, both on disk and in memory,
        /// then flushes; the records are 16 bytes apart starting at OffsetTableFileInfos.
        /// </summary>
        static void ImportNewOffset(int fileIndex, UInt32 offset)
        {
            Byte[] buffer;
            Int64 fieldPosition = Globals.MainArchive.OffsetTableFileInfos + (fileIndex * 16) + 8;

            buffer = BitConverter.GetBytes(offset);

            Globals.MainArchive.bigFilesStream[0].Seek(fieldPosition, SeekOrigin.Begin);
            Globals.MainArchive.bigFilesStream[0].Write(buffer, 0, buffer.Length);
            Globals.MainArchive.fileInfos[fileIndex].offset = offset;
            Globals.MainArchive.bigFilesStream[0].Flush();
        }
        /// <summary>
        /// Points the entry at the current end of the newest part, in 2048-byte units counted
        /// across all parts: with 3 old parts, 1 new part and 4096 bytes already written, (3 + 1 -
        /// 1) × 157286400 / 2048 + 4096 / 2048 = 230402. A part must already be open, which
        /// ImportFile and ImportFontDescription ensure by calling CreateNewPartIfNeeded first.
        /// </summary>
        static void ImportNewOffset(int fileIndex)
        {
            var offset = (uint)(((Globals.MainArchive.bigFilesStream.Length + Globals.NumOfNewParts - 1)
              * 157286400L) / 2048 + ((uint)(Globals.NewPartFile.Length) / 2048));
            ImportNewOffset(fileIndex, offset);
        }



        /// <summary>
        /// Writes the size field, four bytes before the offset field in the same record, on disk
        /// and in memory.
        /// </summary>
        static void ImportNewSize(int fileIndex, UInt32 size)
        {
            Byte[] buffer;
            Int64 fieldPosition =
                Globals.MainArchive.OffsetTableFileInfos + (fileIndex * 16) + 4;

            buffer = BitConverter.GetBytes(size);

            Globals.MainArchive.bigFilesStream[0].Seek(fieldPosition, SeekOrigin.Begin);
            Globals.MainArchive.bigFilesStream[0].Write(buffer, 0, buffer.Length);
            Globals.MainArchive.fileInfos[fileIndex].size = size;
            Globals.MainArchive.bigFilesStream[0].Flush();
        }

        /// <summary>
        /// Adds a header entry for a new hash with the given filter and rewrites the whole header
        /// of part 0. The header may grow by 20 bytes, a 4-byte id plus a 16-byte record, only if
        /// its size rounded up to 2048 stays the same: 10000 becomes 10020 and both round to 10240,
        /// while 10230 would round to 12288 and throw. Ids stay sorted, and the record is inserted
        /// at the new id's place.
        /// </summary>
        static int ImportNewHashAndLocale(UInt32 hash, UInt32 locale)
        {
            UInt32 filesTableSize = Globals.MainArchive.HeaderSize;
            UInt32 newFilesTableSize = filesTableSize + 20;

            uint alignedTableSize = (filesTableSize + 2047) & ~2047u;
            uint alignedNewTableSize = (newFilesTableSize + 2047) & ~2047u;

            if (alignedTableSize != alignedNewTableSize)
                throw new Exception("New File Hash and locale footer Points are not equal.");

            Globals.MainArchive.NumOfFiles++;

            Array.Resize(ref Globals.MainArchive.fileIDs, Globals.MainArchive.NumOfFiles);
            Globals.MainArchive.fileIDs[Globals.MainArchive.NumOfFiles - 1] = hash;
            // Sorting keeps the id table ordered, and the record list is then aligned with it by
            // inserting at the same index.
            Array.Sort(Globals.MainArchive.fileIDs);

            List<Globals.FileInfo> infosList = Globals.MainArchive.fileInfos.ToList();

            int infosIndex = 0;

            // With duplicate ids, the last index holding the hash is used.
            for (var i = 0; i < Globals.MainArchive.NumOfFiles; i++)
            {
                if (Globals.MainArchive.fileIDs[i] == hash)
                    infosIndex = i;
            }

            // size and offset start at zero until ImportFile sets them.
            Globals.FileInfo infos = new Globals.FileInfo { unknown = 0, filter = locale };

            infosList.Insert(infosIndex, infos);
            Globals.MainArchive.fileInfos = infosList.ToArray();

            // Rewrites the count, ids and records from byte 0, in the layout LoadArchives reads.
            Stream stream = Globals.MainArchive.bigFilesStream[0];
            stream.Position = 0;
            stream.Write(BitConverter.GetBytes(Globals.MainArchive.NumOfFiles), 0, 4);

            for (var i = 0; i < Globals.MainArchive.NumOfFiles; i++)
                stream.Write(BitConverter.GetBytes(Globals.MainArchive.fileIDs[i]), 0, 4);

            for (var i = 0; i < Globals.MainArchive.NumOfFiles; i++)
            {
                infos = Globals.MainArchive.fileInfos[i];
                stream.Write(BitConverter.GetBytes(infos.size), 0, 4);
                stream.Write(BitConverter.GetBytes(infos.offset), 0, 4);
                stream.Write(BitConverter.GetBytes(infos.filter), 0, 4);
                stream.Write(BitConverter.GetBytes(infos.unknown), 0, 4);
            }

            stream.Flush();

            return (infosIndex);
        }

        #region VS_DATABASE_STRUCTS

        /// <summary>
        /// One voice subtitle block: its header offset in the extracted file and the English texts,
        /// in order, that go into it, with their byte sizes from the database.
        /// </summary>
        struct VoiceSubtitle
        {
            public UInt32 offsetOfHeaderStream;
            public Int32 NumOfTexts;
            public List<string> Texts;
            public List<Int32> SizeOfTexts;
        }

        struct VoiceStream
        {
            public uint hash;
            public uint filter;

            int numOfSubtitles;
            public int NumOfSubtitles
            {
                get { return numOfSubtitles; }
                // Setting the count allocates voiceSubtitles; elements are changed in place
                // through the array indexer.
                set
                {
                    numOfSubtitles = value;
                    Array.Resize(ref voiceSubtitles, numOfSubtitles);
                }
            }

            public VoiceSubtitle[] voiceSubtitles;
        }

        struct VoiceStreamDatabase
        {
            int numOfStreams;
            public int NumOfStreams
            {
                get { return numOfStreams; }
                // Setting the count allocates voiceStreams before OpenVSDatabase fills the
                // entries.
                set
                {
                    numOfStreams = value;
                    Array.Resize(ref voiceStreams, numOfStreams);
                }
            }

            public UInt32 dataOffset;
            public VoiceStream[] voiceStreams;
        }

        #endregion

        /// <summary>
        /// Same flow as ImportCinematicSubtitles, but a block can take several English texts and
        /// the subtitle field sits at a fixed payload offset instead of one taken from the
        /// database.
        /// </summary>
        static void ImportVoiceSubtitles()
        {
            LogConsoleAndFile("Importing voices' subtitles...", LogMsgType.Information);

            VoiceStreamDatabase db;
            OpenVSDatabase(out db);

            bool hasFailed = false;
            foreach (var e in db.voiceStreams)
            {
                FileStream org = null;
                FileStream dst = null;
                MemoryStream ms = null;
                BinaryReader ir = null;
                uint fileHash = 0;
                uint filter = 0;
                int fileIndex = -1;

                try
                {
                    fileHash = e.hash;
                    filter = e.filter;
                    fileIndex = GetIndexOfFile(fileHash, filter);
                    if (fileIndex == -1)
                        throw new Exception(
                            String.Format("Couldn't find the file with hash '{0}' inside the archive",
                            fileHash.ToString("X")));

                    org = File.Open(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite);
                    ExtractFromArchive(org, fileIndex);

                    ir = new BinaryReader(org);
                    dst = File.Open(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite);
                    ms = new MemoryStream();

                    byte[] endChunk = null;
                    foreach (var s in e.voiceSubtitles)
                    {
                        ms.SetLength(0);
                        string oSubtitle = null;
                        string nSubtitle = null;
                        int offsetToSubtitleStream = 0;
                        bool isFirstBlock = s.offsetOfHeaderStream == 2048;

                        WriteFile(org, dst, s.offsetOfHeaderStream - (uint)org.Position);
                        org.Position += 4;
                        int chunkLen = ir.ReadInt32();
                        org.Position += 8;
                        endChunk = ir.ReadBytes(chunkLen);

                        // The subtitle length field sits at payload offset 112 in the block at
                        // byte 2048 and at 8 in every other block.
                        offsetToSubtitleStream = isFirstBlock ? 112 : 8;
                        oSubtitle = new string(Encoding.UTF8.GetChars(
                          endChunk, offsetToSubtitleStream + 4, BitConverter.ToInt32(endChunk, offsetToSubtitleStream)));
                        // All texts for the block go in, filling its English entries in order.
                        nSubtitle = ImportNewSubtitle(oSubtitle, s.Texts);

                        chunkLen = offsetToSubtitleStream + 4 + Encoding.UTF8.GetByteCount(nSubtitle);
                        chunkLen = (chunkLen + 15) & ~15;
                        ms.SetLength(16 + chunkLen);

                        ms.Write(BitConverter.GetBytes((UInt32)1), 0, 4);
                        ms.Write(BitConverter.GetBytes(chunkLen), 0, 4);
                        ms.Position += 8;

                        // Copies the payload prefix verbatim, then steps back to overwrite the
                        // four bytes at prefix - 8 with the count of bytes after them, chunkLen -
                        // (prefix - 4), while the four bytes at prefix - 4 keep their value. With
                        // prefix 8 this sets the first field to chunkLen - 4; with prefix 112 and
                        // chunkLen 160, the field at 104 becomes 52.
                        ms.Write(endChunk, 0, offsetToSubtitleStream);
                        ms.Position -= 8;
                        ms.Write(BitConverter.GetBytes(chunkLen - (offsetToSubtitleStream - 4)), 0, 4);
                        // Moves past the kept field to where the new length goes, just after the
                        // prefix.
                        ms.Position += 4;

                        ms.Write(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(nSubtitle)), 0, 4);
                        ms.Write(Encoding.UTF8.GetBytes(nSubtitle), 0, Encoding.UTF8.GetByteCount(nSubtitle));

                        dst.Write(ms.ToArray(), 0, (int)ms.Length);
                    }

                    if (org.Length > org.Position)
                        WriteFile(org, dst, (uint)(org.Length - org.Position));

                    ImportFile(dst, fileIndex, (uint)dst.Length);
                }
                catch (Exception ex)
                {
                    LoggingSystem.LogWarningMessage("Couldn't import voice subtitles with hash '{0}'",
                      fileHash.ToString("X"));
                    LogExceptionInfo(ex);
                    hasFailed = true;
                }
                finally
                {
                    if (org != null)
                    {
                        var fn = org.Name;
                        org.Close();
                        File.Delete(fn);
                    }
                    if (dst != null)
                    {
                        var fn = dst.Name;
                        dst.Close();
                        File.Delete(fn);
                    }
                    if (ms != null)
                        ms.Close();
                }
            }


            if (hasFailed)
                LogConsoleAndFile("Failed step. Check log for more details.", LogMsgType.Information);
            else
                LogConsoleAndFile("Done.", LogMsgType.Information);
        }

        /// <summary>
        /// Two passes like OpenCSDatabase: for each stream its hash, filter and subtitle count, and
        /// for each subtitle its header offset, text count and each text's size; then all texts in
        /// the same order, directly after the tables.
        /// </summary>
        static void OpenVSDatabase(out VoiceStreamDatabase db)
        {
            FileStream stream = null;
            db = new VoiceStreamDatabase();

            try
            {
                stream = File.Open(Globals.RootPath + Program.s_VSDatabase, FileMode.Open, FileAccess.Read);
                BinaryReader reader = new BinaryReader(stream);

                db.NumOfStreams = reader.ReadInt32();
                db.dataOffset = reader.ReadUInt32();

                for (var streamIdx = 0; streamIdx < db.NumOfStreams; ++streamIdx)
                {
                    db.voiceStreams[streamIdx].hash = reader.ReadUInt32();
                    db.voiceStreams[streamIdx].filter = reader.ReadUInt32();
                    db.voiceStreams[streamIdx].NumOfSubtitles = reader.ReadInt32();

                    for (var subIdx = 0; subIdx < db.voiceStreams[streamIdx].NumOfSubtitles; ++subIdx)
                    {
                        db.voiceStreams[streamIdx].voiceSubtitles[subIdx].offsetOfHeaderStream = reader.ReadUInt32();
                        int numOfTexts = reader.ReadInt32();
                        db.voiceStreams[streamIdx].voiceSubtitles[subIdx].NumOfTexts = numOfTexts;
                        // Texts is allocated here and filled in the second pass, where
                        // SizeOfTexts[textIdx] tells how many bytes to read for each.
                        db.voiceStreams[streamIdx].voiceSubtitles[subIdx].Texts = new List<string>(numOfTexts);
                        db.voiceStreams[streamIdx].voiceSubtitles[subIdx].SizeOfTexts = new List<Int32>(numOfTexts);

                        for (var textIdx = 0; textIdx < numOfTexts; ++textIdx)
                        {
                            int textSize = reader.ReadInt32();
                            db.voiceStreams[streamIdx].voiceSubtitles[subIdx].SizeOfTexts.Add(textSize);
                        }
                    }
                }

                for (var streamIdx = 0; streamIdx < db.NumOfStreams; ++streamIdx)
                {
                    for (var subIdx = 0; subIdx < db.voiceStreams[streamIdx].NumOfSubtitles; ++subIdx)
                    {
                        int numOfTexts = db.voiceStreams[streamIdx].voiceSubtitles[subIdx].NumOfTexts;
                        for (var textIdx = 0; textIdx < numOfTexts; ++textIdx)
                        {
                            var textData = reader.ReadBytes(db.voiceStreams[streamIdx].voiceSubtitles[subIdx].SizeOfTexts[textIdx]);
                            db.voiceStreams[streamIdx].voiceSubtitles[subIdx].Texts.Add(
                                new string(Encoding.UTF8.GetChars(textData, 0, textData.Length)));
                        }
                    }
                }
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Starts a fresh archive object with no new parts; the root gets a trailing separator
        /// because all paths are built by appending file names.
        /// </summary>
        static void ResetGlobals(string dir)
        {
            Globals.MainArchive = new Globals.BigFile();
            Globals.NumOfNewParts = 0;
            Globals.RootPath = dir + Path.DirectorySeparatorChar;
            Globals.NewPartFile = null;
        }

        static bool IsGameFolder()
        {
            return File.Exists(Globals.RootPath + s_GameExecutable);
        }

        /// <summary>
        /// The backup file marks the patched state: CreateBackup writes it and RecoverBackup
        /// deletes it.
        /// </summary>
        static bool IsAlreadyPatched()
        {
            return File.Exists(Globals.RootPath + s_BackupFile);
        }

        /// <summary>
        /// Closes the current new part and every old part and clears both references, so a second
        /// call finds nothing to close.
        /// </summary>
        static void CloseArchiveStreams()
        {
            if (Globals.NewPartFile != null)
            {
                Globals.NewPartFile.Close();
                Globals.NewPartFile = null;
            }

            if (Globals.MainArchive.bigFilesStream != null)
            {
                for (var i = 0; i < Globals.MainArchive.bigFilesStream.Length; ++i)
                {
                    if (Globals.MainArchive.bigFilesStream[i] != null)
                        Globals.MainArchive.bigFilesStream[i].Close();
                }

                Globals.MainArchive.bigFilesStream = null;
            }
        }

        /// <summary>
        /// Registry location of the new-part list; cleanup removes this subkey together with its
        /// parent.
        /// </summary>
        static readonly string s_RegAppKey = @"SOFTWARE\TRA_LanguageInstaller\Patch";
        static readonly string s_RegAppRootKey = @"SOFTWARE\TRA_LanguageInstaller";

        /// <summary>
        /// Parses the value, a ';'-separated list of part numbers such as "0003;0004;", into ints;
        /// empty pieces are dropped, and any failure, including a missing key, yields null.
        /// </summary>
        static void ReadRegNewPartInfo(out int[] newParts)
        {
            newParts = null;
            RegistryKey rkAppRoot = null;
            try
            {
                rkAppRoot = Registry.LocalMachine.OpenSubKey(s_RegAppKey);
                var val = (string)rkAppRoot.GetValue("TRAE_NewParts");
                var sVal = val.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                newParts = new int[sVal.Length];

                for (var i = 0; i < sVal.Length; ++i)
                    newParts[i] = int.Parse(sVal[i]);
            }
            catch
            {
                newParts = null;
            }
            finally
            {
                if (rkAppRoot != null)
                    rkAppRoot.Close();
            }
        }

        /// <summary>
        /// Deletes the registry record and then the part files it names, ignoring every error; the
        /// list is read before the keys are deleted because the keys hold it. DeleteSubKey with
        /// false does not throw when a key is absent.
        /// </summary>
        static void BackupDeleteNewParts()
        {
            try
            {
                int[] newParts = null;
                ReadRegNewPartInfo(out newParts);

                Registry.LocalMachine.DeleteSubKey(s_RegAppKey, false);
                Registry.LocalMachine.DeleteSubKey(s_RegAppRootKey, false);

                if (newParts != null)
                {
                    for (int i = 0; i < newParts.Length; ++i)
                    {
                        try
                        {
                            File.Delete(Globals.RootPath + s_RootBfPrefix + newParts[i].ToString("D4"));
                        }
                        catch { }
                    }
                }
            }
            catch
            {
                // Just ignore
            }
        }

        /// <summary>
        /// Records one four-digit number per new part, starting after the old parts; 3 old and 2
        /// new parts give "0003;0004;". Failures are ignored, so the patch still succeeds without
        /// the record.
        /// </summary>
        static void WriteRegNewPartInfo()
        {
            RegistryKey rkAppRoot = null;
            try
            {
                string serial = String.Empty;
                for (var i = 0; i < Globals.NumOfNewParts; ++i)
                    serial += (Globals.NumOfOrgParts + i).ToString("D4") + ";";
                rkAppRoot = Registry.LocalMachine.CreateSubKey(s_RegAppKey);

                rkAppRoot.SetValue("TRAE_NewParts", serial, RegistryValueKind.String);
            }
            catch
            {
                // Just ignore
            }
            finally
            {
                if (rkAppRoot != null)
                    rkAppRoot.Close();
            }
        }

        /// <summary>
        /// Reads the header of part 0000, a file count, that many ids and then 16-byte records of
        /// size, offset, filter and one more field, into Globals.MainArchive. The part count comes
        /// from the largest start offset in bytes, rounded up to whole parts: offset 100000 gives
        /// 204800000 bytes and 2 parts. Part 0 opens for reading and writing because the imports
        /// rewrite its header; the rest open read-only.
        /// </summary>
        static void LoadArchives()
        {
            FileStream fs = null;

            LogConsoleAndFile("Loading archives...", LogMsgType.Information);

            // Get header of meta-archive.
            try
            {
                fs = new FileStream(Globals.RootPath + Program.s_RootBfPrefix + "0000", FileMode.Open,
                                           FileAccess.Read);
                BinaryReader sr = new BinaryReader(fs);

                int nNumOfFiles = sr.ReadInt32();
                Globals.MainArchive.NumOfFiles = nNumOfFiles;
                Globals.MainArchive.fileIDs = new uint[nNumOfFiles];
                Globals.MainArchive.fileInfos = new Globals.FileInfo[nNumOfFiles];

                for (int i = 0; i < nNumOfFiles; ++i)
                    Globals.MainArchive.fileIDs[i] = sr.ReadUInt32();

                for (int i = 0; i < nNumOfFiles; ++i)
                {
                    Globals.MainArchive.fileInfos[i].size = sr.ReadUInt32();
                    Globals.MainArchive.fileInfos[i].offset = sr.ReadUInt32();
                    Globals.MainArchive.fileInfos[i].filter = sr.ReadUInt32();
                    Globals.MainArchive.fileInfos[i].unknown = sr.ReadUInt32();
                }
            }
            finally
            {
                if (fs != null)
                    fs.Close();
                fs = null;
            }

            // Calculate archive file count.
            UInt64 archiveMaxDataSize = 0;

            for (int i = 0; i < Globals.MainArchive.NumOfFiles; ++i)
                archiveMaxDataSize =
                    Math.Max(archiveMaxDataSize, Globals.MainArchive.fileInfos[i].offset * 2048UL);

            // For round-up.
            archiveMaxDataSize += (157286400UL - 1);
            uint archiveNum = (uint)(archiveMaxDataSize / 157286400UL);
            // NumOfOrgParts is the base number for new part names and for DeleteNewParts.
            Globals.NumOfOrgParts = archiveNum;
            Globals.MainArchive.bigFilesStream = new FileStream[archiveNum];

            for (ulong i = 0; i < archiveNum; ++i)
            {
                String path = Globals.RootPath + Program.s_RootBfPrefix + i.ToString("D4");

                // Open stream. Meta archive should be read-write enabled.
                if (i == 0)
                    Globals.MainArchive.bigFilesStream[i] = new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
                else
                    Globals.MainArchive.bigFilesStream[i] = new FileStream(path, FileMode.Open, FileAccess.Read);
            }

            LogConsoleAndFile("Done.", LogMsgType.Information);
        }

        /// <summary>
        /// Stores HeaderSize + 4 as a 32-bit length, then that many bytes from the start of part 0,
        /// the region the imports rewrite. If writing fails, the partial file is deleted so
        /// IsAlreadyPatched does not see it.
        /// </summary>
        static void CreateBackup()
        {
            bool itsOK = false;
            FileStream fs = null;
            LogConsoleAndFile("Creating backup...", LogMsgType.Information);
            try
            {
                fs = File.OpenWrite(Globals.RootPath + Program.s_BackupFile);
                BinaryWriter sw = new BinaryWriter(fs);
                BinaryReader sr = new BinaryReader(Globals.MainArchive.bigFilesStream[0]);

                Globals.MainArchive.bigFilesStream[0].Seek(0, SeekOrigin.Begin);
                UInt32 headerSize = Globals.MainArchive.HeaderSize + 4;
                sw.Write(headerSize);
                sw.Write(sr.ReadBytes((int)headerSize));
                fs.Flush();
                itsOK = true;
            }
            finally
            {
                if (fs != null)
                {
                    string fn = fs.Name;
                    fs.Close();
                    if (!itsOK)
                        File.Delete(fn);
                }
            }

            LogConsoleAndFile("Done.", LogMsgType.Information);
        }

        /// <summary>
        /// Deletes part files by the same numbering CreateNewPart used and resets the count; with
        /// no new parts it does nothing.
        /// </summary>
        static void DeleteNewParts()
        {
            for (var i = 0; i < Globals.NumOfNewParts; ++i)
            {
                try
                {
                    File.Delete(Globals.RootPath + Program.s_RootBfPrefix + (Globals.NumOfOrgParts + i).ToString("D4"));
                }
                catch { }

            }
            Globals.NumOfNewParts = 0;
        }

        /// <summary>
        /// Rollback order: the streams are closed first so part 0 can be reopened for writing and
        /// the new parts deleted, then the saved header is written back, then this run's new parts
        /// are removed.
        /// </summary>
        static void OnArchiveError()
        {
            CloseArchiveStreams();
            RecoverBackup();
            DeleteNewParts();
        }

        /// <summary>
        /// Runs the steps in a fixed order: parts recorded by an earlier run are removed, the
        /// header is loaded and saved, every import runs, and then the new-part list is recorded.
        /// The backup must exist before the first import because imports rewrite the header. The
        /// voice, cinematic, interactive and FMV steps log per-file failures and continue; an
        /// exception from any other step triggers OnArchiveError and is rethrown to Main.
        /// </summary>
        static void DoPatching()
        {
            try
            {
                Console.ForegroundColor = ConsoleColor.DarkCyan;

                LogConsoleAndFile("Starting patching...", LogMsgType.Information);

                BackupDeleteNewParts();
                LoadArchives();
                CreateBackup();
                ImportFont();
                ImportLocalTable();
                ImportFontDescription();
                ImportVoiceSubtitles();
                ImportCinematicSubtitles();
                ImportInteractiveCS();
                ImportFMVSubtitles();
                WriteRegNewPartInfo();

                CloseArchiveStreams();
                LogConsoleAndFile("Patching ended successfully.", LogMsgType.Information);
            }
            catch (Exception e)
            {
                OnArchiveError();
                throw e;
            }
        }

        /// <summary>
        /// Reads the stored length and writes that many bytes back over the start of part 0000,
        /// then deletes the backup, which returns the folder to the unpatched state. FileMode.Open
        /// with write access leaves the rest of the part as it is.
        /// </summary>
        static void RecoverBackup()
        {
            FileStream inFile = null, outFile = null;
            try
            {
                inFile = File.Open(Globals.RootPath + Program.s_BackupFile, FileMode.Open, FileAccess.Read);
                outFile = File.Open(Globals.RootPath + Program.s_RootBfPrefix + "0000", FileMode.Open, FileAccess.Write);

                BinaryReader br = new BinaryReader(inFile);

                uint headerSz = br.ReadUInt32();

                WriteFile(inFile, outFile, headerSz);
            }
            finally
            {
                if (outFile != null)
                    outFile.Close();

                if (inFile != null)
                {
                    string fn = inFile.Name;
                    inFile.Close();
                    File.Delete(fn);
                }
            }
        }

        /// <summary>
        /// Restores the header, then deletes the new parts named in the registry; it does not load
        /// the archives, so it depends only on the backup file and the registry record.
        /// </summary>
        static void UndoPatching()
        {
            Console.ForegroundColor = ConsoleColor.DarkCyan;

            LogConsoleAndFile("Unpatching...", LogMsgType.Information);

            RecoverBackup();
            BackupDeleteNewParts();

            LogConsoleAndFile("Recovering ended successfully.", LogMsgType.Information);
        }


        static void LogSystemInfo()
        {
            LoggingSystem.LogMessage("{0}", true);
            LoggingSystem.LogMessage("SYSTEM information:");
            LoggingSystem.LogMessage("OS version = {0}", Environment.OSVersion.ToString());
            LoggingSystem.LogMessage("64-bit   OS = {0}", Environment.Is64BitOperatingSystem ? "true" : "false");
            LoggingSystem.LogMessage("64-bit patch = {0}", Environment.Is64BitProcess ? "true" : "false");
            LoggingSystem.LogMessage(".NET framework version = {0}", Environment.Version.ToString());
        }

        static void LogGameInfo()
        {
            LoggingSystem.LogMessage("{0}", true);
            LoggingSystem.LogMessage("GAME information:");

            LoggingSystem.LogMessage("Game executable MD5 = {0}", GetGameExecutableHash());
            LoggingSystem.LogMessage("Game root dir = {0}", Globals.RootPath);
        }

        /// <summary>
        /// Returns the MD5 of the game executable as lowercase hex, or "&lt;Error&gt;" when opening
        /// or hashing fails.
        /// </summary>
        static string GetGameExecutableHash()
        {
            string ret = "";
            string exePath = Path.Combine(Globals.RootPath, s_GameExecutable);

            FileStream exeStream = null;
            try
            {
                exeStream = File.Open(exePath, FileMode.Open);

                MD5CryptoServiceProvider md5gen = new MD5CryptoServiceProvider();
                md5gen.Initialize();
                md5gen.ComputeHash(exeStream);
                Byte[] hash = md5gen.Hash;

                foreach (var h in hash)
                    ret += h.ToString("x");

            }
            catch
            {
                ret = "<Error>";
            }
            finally
            {
                if (exeStream != null)
                    exeStream.Close();
            }

            return ret;
        }

        /// <summary>
        /// Writes the exception's type, message and throwing method to the log only, not to the
        /// console.
        /// </summary>
        static void LogExceptionInfo(Exception e)
        {
            LoggingSystem.LogMessage("{0}", true);
            LoggingSystem.LogMessage("EXCEPTION CAUGHT information:");
            LoggingSystem.LogMessage("Exception type = {0}", e.GetType().ToString());
            LoggingSystem.LogMessage("Exception message = {0}", e.Message);
            LoggingSystem.LogMessage("Exception throwed on = {0}", e.TargetSite.ToString());
            LoggingSystem.LogMessage("END of EXCEPTION INFO.");
        }

        /// <summary>
        /// Copies fileSize bytes from the source's current position to the destination's, in
        /// 2048-byte pieces and then the remainder; 5000 bytes are two full pieces and then 904.
        /// Both streams advance, which the block-by-block rebuilds depend on.
        /// </summary>
        static void WriteFile(FileStream srcFile, FileStream destFile, uint fileSize)
        {
            uint rest = fileSize % 2048;
            uint numLoops = (fileSize - rest) / 2048;
            byte[] data = new byte[2048];

            for (uint i = 0; i < numLoops; ++i)
            {
                srcFile.Read(data, 0, data.Length);
                destFile.Write(data, 0, data.Length);
            }

            if (rest > 0)
            {
                srcFile.Read(data, 0, (int)rest);
                destFile.Write(data, 0, (int)rest);
            }

            destFile.Flush();
        }

        /// <summary>
        /// Copies the whole source from its current position, then pads the destination with zeros
        /// up to the next multiple of paddingSize: a 5000-byte file gets 1144 zero bytes to reach
        /// 6144. A length already on a multiple gives size equal to paddingSize, which the check
        /// below skips, so nothing is added. Callers rewind the source first.
        /// </summary>
        static void WriteWithPadding(FileStream srcFile, FileStream destFile, uint paddingSize)
        {
            uint size = paddingSize - ((uint)srcFile.Length % paddingSize);
            WriteFile(srcFile, destFile, (uint)srcFile.Length);

            byte[] array = new byte[size];

            if (size > 0 && size < paddingSize)
                destFile.Write(array, 0, (int)size);
            destFile.Flush();
        }
        #endregion
    }
}
