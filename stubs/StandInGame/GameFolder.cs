// Stand-in for the game's and the translation's data: Tomb Raider Anniversary and its translation
// can't be had here. It writes a small game folder in the formats that src/Program.cs reads
// (../shared/FORMATS.md): tra.exe, GEA_Bigfile.0000 and the patch data, with Turkish texts.
using System.Text;

namespace StandInGame;

public static class GameFolder
{
    public const uint FontHash = 0x625B0E2D, LocalsHash = 0x7CD333D3, FontDescHash = 0xB3AAAFD6, FmvHash = 0xD1AE3E3E;
    public const uint VoiceHash = 0x2A3B4C5D, CineHash = 0x3C4D5E6F, InGameHash = 0x4E5F6071, UntouchedHash = 0xE1E2E3E4;
    public const uint AllLocales = 0xFFFFFFFF, LocalsFilter = 0xFFFFFFE1, OtherLocalsFilter = 0xFFFFFFE3;
    public const uint FontDescId = 0x200, InGameCineId = 0x20;

    public static readonly string[] VoiceTexts = { "Lara, orada mısın?", "Şu kapıyı aç.", "Güzel iş, çok güzel!" };
    public static readonly string[] CineTexts = { "Acele etmeliyiz.", "Scion benimdir." };
    public const string InGameText = "Şimdi zıpla!";

    static readonly Encoding s_Utf8 = new UTF8Encoding(false);

    static void Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("Usage: dotnet run --project stubs/StandInGame -- <folder>");
            return;
        }

        Build(args[0]);
        Console.WriteLine("Stand-in game folder written to " + Path.GetFullPath(args[0]));
    }

    public static void Build(string folder)
    {
        Directory.CreateDirectory(folder);
        void Write(string name, byte[] data) => File.WriteAllBytes(Path.Combine(folder, name), data);

        // Voice: a block at 2048 (subtitle at 112 in its chunk), then one with two English lines (subtitle at 8).
        var voice1 = Block("English\rLara, are you there?\rFrench\rLara, tu es là ?\r", 112);
        var voice2 = Block("English\rOpen that door.\rGerman\rÖffne die Tür.\rEnglish\rWell done, very well!\r", 8);
        var voice = Concat(new byte[2048], voice1, voice2, Text("voice samples"));

        // Cinematic: a block at 2048 and one after it, subtitles at 32 from each block's start.
        var cine1 = Block("English\rWe must hurry.\rGerman\rWir müssen uns beeilen.\r", 16);
        var cine2 = Block("English\rThe Scion is mine.\rItalian\rLo Scion è mio.\r", 16);
        var cine = Concat(new byte[2048], cine1, cine2);

        // In-game cinematic DRM: its second entry holds a cinematic with one block at 16.
        var sceneScript = Text("scene script");
        var igCine = Concat(new byte[16], Block("English\rJump now!\rSpanish\r¡Salta ahora!\r", 16));
        var igDrm = Drm((3, 0, 0x10, AllLocales, sceneScript), (5, 0, InGameCineId, AllLocales, igCine));

        var fontDesc = Drm((1, 1, 0x100, AllLocales, Text("menu layout")),
            (4, 1, FontDescId, 0, Text("glyphs A-Z")),
            (2, 0, 0x300, AllLocales, Text("kerning table")));

        // Here tra.exe holds only a short UTF-8 text, unlike the game's executable, which is a
        // Windows program.
        Write("tra.exe", Text("stand-in game executable"));
        WriteArchive(Path.Combine(folder, "GEA_Bigfile.0000"),
            (VoiceHash, AllLocales, voice), (CineHash, AllLocales, cine), (InGameHash, AllLocales, igDrm),
            (FontHash, AllLocales, Text("original font")), (LocalsHash, OtherLocalsFilter, Text("Table de langue")),
            (LocalsHash, LocalsFilter, Text("English table: Start, Options, Exit")),
            (FontDescHash, AllLocales, fontDesc), (UntouchedHash, AllLocales, Text("untouched level data")));

        // The translation's patch data.
        Write("font.bin", Text("Türkçe yazı tipi ğüşıöç"));
        Write("locals.bin", Text("Türkçe tablo: Başla, Seçenekler, Çıkış"));
        var newGlyphs = Text("glyphs A-Z ğüşıöçĞÜŞİÖÇ");
        Write("fontdesc.bin", Concat(Entry(4, 1, FontDescId, 0, newGlyphs.Length), References(1), newGlyphs));
        Write("FMVID.bin", Text("FMV altyazıları: Lara Croft'un maceraları"));

        Write("vsdb.bin", Bytes(vs =>
        {
            vs.Write(1); vs.Write(48u);
            vs.Write(VoiceHash); vs.Write(AllLocales); vs.Write(2);
            vs.Write(2048u); vs.Write(1); vs.Write(Text(VoiceTexts[0]).Length);
            vs.Write((uint)(2048 + voice1.Length)); vs.Write(2); vs.Write(Text(VoiceTexts[1]).Length); vs.Write(Text(VoiceTexts[2]).Length);
            foreach (var t in VoiceTexts)
                vs.Write(Text(t));
        }));

        Write("csdb.bin", Bytes(cs =>
        {
            cs.Write(1); cs.Write(44u);
            cs.Write(CineHash); cs.Write(AllLocales); cs.Write(2);
            cs.Write(2048u); cs.Write(32u); cs.Write(Text(CineTexts[0]).Length);
            cs.Write((uint)(2048 + cine1.Length)); cs.Write(32u); cs.Write(Text(CineTexts[1]).Length);
            foreach (var t in CineTexts)
                cs.Write(Text(t));
        }));

        Write("igdb.bin", Bytes(ig =>
        {
            ig.Write(1); ig.Write(40u);
            ig.Write(InGameHash); ig.Write(1);
            ig.Write(1); ig.Write((uint)(8 + 2 * 20 + sceneScript.Length)); ig.Write(1);
            ig.Write(16u); ig.Write(32u); ig.Write((uint)Text(InGameText).Length);
            ig.Write(Text(InGameText));
        }));
    }

    static byte[] Bytes(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        write(new BinaryWriter(stream));
        return stream.ToArray();
    }

    static byte[] Text(string s) => s_Utf8.GetBytes(s);

    static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    // A subtitle block: u32 type, i32 chunkLen, 8 bytes, then the chunk with i32 len and the text at offset.
    static byte[] Block(string subtitle, int offset)
    {
        var text = Text(subtitle);
        int chunkLen = (offset + 4 + text.Length + 15) & ~15;
        var block = new byte[16 + chunkLen];
        BitConverter.GetBytes(1u).CopyTo(block, 0);
        BitConverter.GetBytes(chunkLen).CopyTo(block, 4);
        BitConverter.GetBytes(text.Length).CopyTo(block, 16 + offset);
        text.CopyTo(block, 16 + offset + 4);
        return block;
    }

    static byte[] Entry(byte type, uint refCount, uint id, uint langId, int dataSize) => Bytes(w =>
    {
        w.Write((uint)dataSize); w.Write(type); w.Write((byte)0); w.Write((ushort)0);
        w.Write(refCount << 8); w.Write(id); w.Write(langId);
    });

    static byte[] References(uint count) => Enumerable.Repeat((byte)0xAA, (int)count * 8).ToArray();

    static byte[] Drm(params (byte Type, uint RefCount, uint Id, uint LangId, byte[] Data)[] entries)
    {
        var header = entries.Select(e => Entry(e.Type, e.RefCount, e.Id, e.LangId, e.Data.Length));
        var bodies = entries.Select(e => Concat(References(e.RefCount), e.Data));
        return Concat(new[] { BitConverter.GetBytes(14u), BitConverter.GetBytes(entries.Length) }
            .Concat(header).Concat(bodies).ToArray());
    }

    // GEA_Bigfile.0000: i32 N, sorted u32 ids, N infos (size, offset in sectors, filter, unknown), files from sector 1.
    static void WriteArchive(string path, params (uint Hash, uint Filter, byte[] Data)[] files)
    {
        var sorted = files.OrderBy(f => f.Hash).ToArray();
        using var w = new BinaryWriter(File.Create(path));
        w.Write(sorted.Length);
        foreach (var f in sorted)
            w.Write(f.Hash);

        uint sector = 1;
        foreach (var f in sorted)
        {
            w.Write((uint)f.Data.Length); w.Write(sector); w.Write(f.Filter); w.Write(0u);
            sector += (uint)(f.Data.Length + 2047) / 2048;
        }

        foreach (var f in sorted)
        {
            w.BaseStream.Position = (w.BaseStream.Length + 2047) & ~2047L;
            w.Write(f.Data);
        }
    }
}
