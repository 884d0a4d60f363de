/*
 * Runs the built installer under mono against a game folder generated for each test, then checks
 * what the run leaves behind: the archive's files, the backup, a registry value, the log, the
 * console output and the exit code. Archive reads the header of GEA_Bigfile.0000 and fetches each
 * file from whichever part its sector offset lands in. Drm splits a DRM file into whole entries,
 * and Subtitle walks subtitle blocks, so tests can compare content before and after a run. The
 * constructor builds the folder and Dispose deletes the whole temporary root, so tests share no
 * files.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using StandInGame;
using Xunit;
using static StandInGame.GameFolder;

namespace TRA_LanguageInstaller.Tests;

// Each test makes its own stand-in game folder and starts the built program with mono, as users do.
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// The installer's path comes from an assembly metadata attribute keyed Installer; Single
    /// throws if there is none or more than one, which makes every test fail during type
    /// initialization.
    /// </summary>
    static readonly string s_Installer = typeof(InstallerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "Installer").Value!;

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own fresh temporary
    /// directory.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("tra-tests-").FullName;
    readonly string _game;
    readonly string _log;
    readonly string _registry;

    public InstallerTests()
    {
        _game = Path.Combine(_root, "game");
        _log = Directory.CreateDirectory(Path.Combine(_root, "log")).FullName;
        // Only the path is chosen here; Run points MONO_REGISTRY_PATH at it, so registry writes
        // land inside this test's folder.
        _registry = Path.Combine(_root, "registry");
        GameFolder.Build(_game);
    }

    public void Dispose() => Directory.Delete(_root, true);

    string Game(string name) => Path.Combine(_game, name);

    /// <summary>
    /// Rereads log.txt on every access and throws if the program wrote none.
    /// </summary>
    string Log => File.ReadAllText(Path.Combine(_log, "log.txt"));

    /// <summary>
    /// The values.xml that mono's file-based registry keeps for the installer's Patch key under
    /// LocalMachine; the unpatch test expects its folder to be gone.
    /// </summary>
    string RegistryValues => Path.Combine(_registry, "LocalMachine", "software", "tra_languageinstaller", "patch", "values.xml");

    (int ExitCode, string Output) Run(params string[] args)
    {
        // UseShellExecute must be false so that the output can be redirected and the Environment
        // entries are applied.
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(s_Installer);
        foreach (var a in args)
            start.ArgumentList.Add(a);
        start.Environment["MONO_REGISTRY_PATH"] = _registry;

        using var process = Process.Start(start)!;
        // Reading all the output before WaitForExit avoids a deadlock when the child fills the
        // pipe buffer.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    // The archive as the game reads it: the header of GEA_Bigfile.0000, each file from its part.
    Dictionary<(uint Hash, uint Filter), byte[]> Archive()
    {
        using var header = new BinaryReader(File.OpenRead(Game("GEA_Bigfile.0000")));
        // The header is a count, then that many ids, then one 16-byte info per id in the same
        // order, so the infos are read after all the ids.
        int count = header.ReadInt32();
        var ids = Enumerable.Range(0, count).Select(_ => header.ReadUInt32()).ToArray();
        var files = new Dictionary<(uint, uint), byte[]>();
        foreach (var id in ids)
        {
            uint size = header.ReadUInt32(), offset = header.ReadUInt32(), filter = header.ReadUInt32();
            header.ReadUInt32();
            // Offsets are in 2048-byte sectors, and each part holds 157286400 bytes; for example,
            // offset 76800 gives position 157286400, which is byte 0 of GEA_Bigfile.0001.
            long position = offset * 2048L;
            using var part = File.OpenRead(Game("GEA_Bigfile." + (position / 157286400).ToString("D4")));
            part.Position = position % 157286400;
            var data = new byte[size];
            part.ReadExactly(data);
            // Keyed by the id and filter pair, because LocalsHash appears under two filters; Add
            // throws if the same pair appears twice.
            files.Add((id, filter), data);
        }
        return files;
    }

    // A DRM file's entries: the id, and the 20-byte header followed by the entry's references and data.
    static List<(uint Id, byte[] Entry)> Drm(byte[] drm)
    {
        // After an 8-byte lead come all the 20-byte entry headers, then the entry bodies in the
        // same order.
        int count = BitConverter.ToInt32(drm, 4), body = 8 + 20 * count;
        var entries = new List<(uint, byte[])>();
        for (int i = 0; i < count; ++i)
        {
            var header = drm[(8 + 20 * i)..(28 + 20 * i)];
            // The reference count sits in the upper 24 bits of the word at 8, and each reference
            // adds 8 bytes; for example, refCount 1 (stored as 0x100) with the 10-byte text
            // "glyphs A-Z" gives a body of 18 bytes.
            int size = BitConverter.ToInt32(header, 0) + (int)(BitConverter.ToUInt32(header, 8) >> 8) * 8;
            // The id is read from offset 12, and the header is kept with the body so that whole
            // entries can be compared byte for byte.
            entries.Add((BitConverter.ToUInt32(header, 12), [.. header, .. drm[body..(body + size)]]));
            body += size;
        }
        return entries;
    }

    // The subtitle of the block at `block`, whose text stands at `offset` in its chunk; moves `block` to the next one.
    static string Subtitle(byte[] data, ref int block, int offset)
    {
        // A block has a 16-byte head with the chunk length at 4; the text length is an i32 at
        // chunk+offset with the text right after it. A block at 2048 with a chunk length of 176
        // moves `block` to 2048+16+176 = 2240.
        int chunk = block + 16;
        var text = Encoding.UTF8.GetString(data, chunk + offset + 4, BitConverter.ToInt32(data, chunk + offset));
        block = chunk + BitConverter.ToInt32(data, block + 4);
        return text;
    }

    [Fact]
    public void PatchImportsEveryFileOfTheTranslation()
    {
        var before = Archive();

        var (exitCode, output) = Run(_game, _log, "-p");

        Assert.Contains("Patching ended successfully.", output);
        // This program signals success with exit code 1; the failure cases in the other tests exit
        // with 0.
        Assert.Equal(1, exitCode);
        var after = Archive();
        Assert.Equal(File.ReadAllBytes(Game("font.bin")), after[(FontHash, AllLocales)]);
        Assert.Equal(File.ReadAllBytes(Game("locals.bin")), after[(LocalsHash, LocalsFilter)]);
        // The locals table for the other filter shares the hash and must come through unchanged;
        // only the LocalsFilter copy is replaced.
        Assert.Equal(before[(LocalsHash, OtherLocalsFilter)], after[(LocalsHash, OtherLocalsFilter)]);
        Assert.Equal(before[(UntouchedHash, AllLocales)], after[(UntouchedHash, AllLocales)]);
        // The generated archive has no FmvHash file, so the patch must add FMVID.bin as a new
        // entry.
        Assert.Equal(File.ReadAllBytes(Game("FMVID.bin")), after[(FmvHash, AllLocales)]);

        var fontDesc = File.ReadAllBytes(Game("fontdesc.bin"));
        var oldEntries = Drm(before[(FontDescHash, AllLocales)]);
        var newEntries = Drm(after[(FontDescHash, AllLocales)]);
        Assert.Equal(oldEntries[0].Entry, newEntries[0].Entry);
        // fontdesc.bin already holds a complete entry (header, one reference, glyphs), so it must
        // equal the replaced second entry byte for byte, while entries 0 and 2 stay as they were.
        Assert.Equal(fontDesc, newEntries[1].Entry);
        Assert.Equal(oldEntries[2].Entry, newEntries[2].Entry);

        var voice = after[(VoiceHash, AllLocales)];
        int block = 2048;
        // Only the English lines take the translated texts; other languages' lines, and both
        // English lines of the second block, come through in place.
        Assert.Equal($"English\r{VoiceTexts[0]}\rFrench\rLara, tu es là ?\r", Subtitle(voice, ref block, 112));
        Assert.Equal($"English\r{VoiceTexts[1]}\rGerman\rÖffne die Tür.\rEnglish\r{VoiceTexts[2]}\r", Subtitle(voice, ref block, 8));

        var cinematic = after[(CineHash, AllLocales)];
        block = 2048;
        Assert.Equal($"English\r{CineTexts[0]}\rGerman\rWir müssen uns beeilen.\r", Subtitle(cinematic, ref block, 16));
        Assert.Equal($"English\r{CineTexts[1]}\rItalian\rLo Scion è mio.\r", Subtitle(cinematic, ref block, 16));

        var oldCines = Drm(before[(InGameHash, AllLocales)]);
        var newCines = Drm(after[(InGameHash, AllLocales)]);
        Assert.Equal(3, newCines.Count);
        Assert.Equal(oldCines[0].Entry, newCines[0].Entry);
        // The in-game DRM grows by one entry: the original cinematic keeps its body under id
        // InGameCineId + 99, and a new entry under the original id carries the translated
        // subtitle.
        Assert.Equal(InGameCineId + 99, newCines[1].Id);
        Assert.Equal(oldCines[1].Entry[20..], newCines[1].Entry[20..]);
        Assert.Equal(InGameCineId, newCines[2].Id);
        // Entry bytes begin with the 20-byte header, and the cinematic's block sits at 16, so the
        // block starts at 36.
        block = 20 + 16;
        Assert.Equal($"English\r{InGameText}\rSpanish\r¡Salta ahora!\r", Subtitle(newCines[2].Entry, ref block, 16));

        Assert.True(File.Exists(Game("GEA_Bigfile.bak")));
        // The run records the part it added, 0001, in the TRAE_NewParts registry value.
        var value = XDocument.Load(RegistryValues).Descendants("value").Single(v => (string)v.Attribute("name") == "TRAE_NewParts");
        Assert.Equal("0001;", value.Value);
    }

    [Fact]
    public void UnpatchPutsTheOriginalHeaderBack()
    {
        var original = File.ReadAllBytes(Game("GEA_Bigfile.0000"));
        // The header is the count plus 4 bytes of id and 16 bytes of info per file; the generated
        // archive has 8 files, so it is 164 bytes.
        int headerSize = 4 + 20 * BitConverter.ToInt32(original, 0);
        Run(_game, _log, "-p");

        var (exitCode, output) = Run(_game, _log, "-r");

        Assert.Contains("Recovering ended successfully.", output);
        Assert.Equal(1, exitCode);
        var restored = File.ReadAllBytes(Game("GEA_Bigfile.0000"));
        Assert.Equal(original[..headerSize], restored[..headerSize]);
        // The 20 bytes right after the header are left out of the comparison; everything before
        // and after them must match the original.
        Assert.Equal(original[(headerSize + 20)..], restored[(headerSize + 20)..]);
        Assert.False(File.Exists(Game("GEA_Bigfile.0001")));
        Assert.False(File.Exists(Game("GEA_Bigfile.bak")));
        // Unpatching removes the added part, the backup and the registry key folder.
        Assert.False(Directory.Exists(Path.GetDirectoryName(RegistryValues)));
    }

    [Fact]
    public void PatchAndUnpatchHeedTheFolderState()
    {
        // An untouched folder has nothing to undo.
        var (_, output) = Run(_game, _log, "-r");
        Assert.Contains("Nothing to unpatch.", output);

        Run(_game, _log, "-p");
        var archive = File.ReadAllBytes(Game("GEA_Bigfile.0000"));
        var newPart = File.ReadAllBytes(Game("GEA_Bigfile.0001"));

        // A second patch must exit with 0 and leave the archive and part 0001 as they were,
        // without adding a part 0002.
        var (exitCode, again) = Run(_game, _log, "-p");

        Assert.Contains("Already patched.", again);
        Assert.Equal(0, exitCode);
        Assert.Equal(archive, File.ReadAllBytes(Game("GEA_Bigfile.0000")));
        Assert.Equal(newPart, File.ReadAllBytes(Game("GEA_Bigfile.0001")));
        Assert.False(File.Exists(Game("GEA_Bigfile.0002")));
    }

    [Fact]
    public void ArgumentsAreChecked()
    {
        Assert.Contains("Call with two string arguments", Run().Output);

        var notAGame = Directory.CreateDirectory(Path.Combine(_root, "not-a-game")).FullName;
        // An empty folder is refused as a game path with exit code 0.
        var (exitCode, output) = Run(notAGame, _log, "-p");

        Assert.Contains("ERROR: Invalid game path: " + notAGame, output);
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void LogHoldsTheSystemTheGameAndTheSteps()
    {
        // With -nolog, no log.txt is written.
        Run(_game, _log, "-r", "-nolog");
        Assert.False(File.Exists(Path.Combine(_log, "log.txt")));

        Run(_game, _log, "-p");

        var log = Log;
        // Each byte is formatted with "x", not "x2", so a byte such as 0x0A gives the single digit
        // "a"; the log line has to match that.
        var md5 = string.Concat(MD5.HashData(File.ReadAllBytes(Game("tra.exe"))).Select(b => b.ToString("x")));
        Assert.Contains("SYSTEM information:", log);
        Assert.Contains("GAME information:", log);
        Assert.Contains("Game executable MD5 = " + md5 + Environment.NewLine, log);
        Assert.Contains("[Information]\tImporting the font file...", log);
        Assert.Contains("[Information]\tPatching ended successfully.", log);
    }

    [Fact]
    public void FailedStepRollsThePatchBack()
    {
        var original = File.ReadAllBytes(Game("GEA_Bigfile.0000"));
        // Removing one patch file makes a step fail partway through the patch.
        File.Delete(Game("fontdesc.bin"));

        var (exitCode, output) = Run(_game, _log, "-p");

        Assert.Matches("ERROR: .*fontdesc.bin", output);
        Assert.Equal(0, exitCode);
        // The failure must roll the archive back and remove the added part and the backup.
        Assert.Equal(original, File.ReadAllBytes(Game("GEA_Bigfile.0000")));
        Assert.False(File.Exists(Game("GEA_Bigfile.0001")));
        Assert.False(File.Exists(Game("GEA_Bigfile.bak")));
        Assert.Contains("EXCEPTION CAUGHT information:", Log);
    }

    [Fact]
    public void StreamMissingFromTheArchiveIsSkipped()
    {
        var before = Archive();
        // Rewrites csdb.bin to name a single stream, hash 0xDEADBEEF, that is not in the archive.
        File.WriteAllBytes(Game("csdb.bin"), [.. BitConverter.GetBytes(1), .. BitConverter.GetBytes(20),
            .. BitConverter.GetBytes(0xDEADBEEF), .. BitConverter.GetBytes(AllLocales), .. BitConverter.GetBytes(0)]);

        var (exitCode, output) = Run(_game, _log, "-p");

        // That step fails, yet the patch goes on and still ends with exit code 1.
        Assert.Contains("Importing cinematic's subtitles..." + Environment.NewLine + "Failed step. Check log for more details.", output);
        Assert.Contains("Patching ended successfully.", output);
        Assert.Equal(1, exitCode);
        Assert.Contains("Couldn't import cinematic with hash 'DEADBEEF'", Log);
        var after = Archive();
        // The real cinematic stream stays untouched, and FMVID.bin, imported later, still lands.
        Assert.Equal(before[(CineHash, AllLocales)], after[(CineHash, AllLocales)]);
        Assert.Equal(File.ReadAllBytes(Game("FMVID.bin")), after[(FmvHash, AllLocales)]);
    }
}
