/*
 * Holds the names of the files the installer looks for in the game folder, and a lookup that finds
 * a file's slot in the main archive by its id and locale filter.
 */
namespace TRA_LanguageInstaller
{
    internal partial class Program
    {
        static readonly string s_GameExecutable = "tra.exe";
        static readonly string s_RootBfPrefix = "GEA_Bigfile.";
        static readonly string s_BackupFile = "GEA_Bigfile.bak";

        static readonly string s_FontFile = "font.bin";
        static readonly string s_FontDescriptionFile = "fontdesc.bin";
        static readonly string s_LocalizedTable = "locals.bin";

        static readonly string s_VSDatabase = "vsdb.bin";
        static readonly string s_CSDatabase = "csdb.bin";
        static readonly string s_IGDatabase = "igdb.bin";

        /// <summary>
        /// Scans the entries in order and returns the first index where both the id and the filter
        /// match, or -1 if none does; an id alone is not enough because entries are told apart by
        /// the pair.
        /// </summary>
        static int GetIndexOfFile(uint hash, uint filter)
        {
            for (int i = 0; i < Globals.MainArchive.NumOfFiles; ++i)
            {
                if (Globals.MainArchive.fileIDs[i] == hash &&
                  Globals.MainArchive.fileInfos[i].filter == filter)
                    return i;
            }

            return -1;
        }
    }
}
