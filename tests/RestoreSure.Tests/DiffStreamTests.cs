using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ByteLevelFileLibCPPATLLib;
using ByteLevelFileLibSupport;
using Xunit;

public class DiffStreamTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "DiffStreamTests" + Guid.NewGuid().ToString("N"));

    public DiffStreamTests()
    {
        Directory.CreateDirectory(m_Folder);
    }

    public void Dispose()
    {
        Directory.Delete(m_Folder, true);
    }

    private string WriteFile(string name, byte[] data)
    {
        string path = Path.Combine(m_Folder, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    private static byte[] ReadAll(DiffStream stream)
    {
        MemoryStream bytes = new MemoryStream();
        byte[] buffer = new byte[4096];
        int iRead;
        // Reads until Read returns 0, whatever the chunk sizes.
        while ((iRead = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            bytes.Write(buffer, 0, iRead);
        }
        return bytes.ToArray();
    }

    // Diffs the file against the definition at definitionPath ("" for none) and returns the
    // definition of the version the diff makes, with its revision range.
    private byte[] DiffAndDefine(string filePath, string definitionPath, out uint maxRev, out uint minRev)
    {
        uint uiRetCode;
        using (DiffStream stream = new DiffStream(1, filePath, definitionPath, "", out uiRetCode))
        {
            Assert.Equal(0u, uiRetCode);
            File.WriteAllBytes(filePath + ".lbx", ReadAll(stream));
        }
        Assert.Equal(0u, new F2FByteLevelFileControlClass().ComputeDiffDefinition(1, filePath + ".lbx", filePath + ".lbd", 0, out maxRev, out minRev));
        return File.ReadAllBytes(filePath + ".lbd");
    }

    [Fact]
    public void DiffFromPathDefinitionCarriesOnlyChangedBlocksAndReadsInBatchesToTheEnd()
    {
        byte[] data = new byte[100000];
        new Random(7).NextBytes(data);
        string filePath = WriteFile("a.dat", data);
        uint maxRev, minRev;
        DiffAndDefine(filePath, "", out maxRev, out minRev);

        // Byte 50000 lies in block 12 (50000 / 4096 = 12.2), so only that block changes.
        data[50000] ^= 0xFF;
        File.WriteAllBytes(filePath, data);
        uint uiRetCode;
        using (DiffStream stream = new DiffStream(1, filePath, filePath + ".lbd", "", out uiRetCode))
        {
            // 25 blocks: 24 unchanged references, block 12 as literal data.
            Assert.Equal(8 + 24 * 21 + 5 + 4096, stream.Length);
            // The length is known before any read: 100000 bytes make 25 blocks, giving 8 + 504 + 5
            // + 4096 = 4613 bytes, and reading yields exactly that many.
            byte[] diff = ReadAll(stream);
            Assert.Equal(stream.Length, diff.Length);
            // The literal block's data starts after the header, 12 references and its own 5 bytes,
            // at 8 + 252 + 5 = 265.
            Assert.Equal(data.Skip(12 * 4096).Take(4096), diff.Skip(8 + 12 * 21 + 5).Take(4096));
            Assert.True(stream.EOF());
        }

        // The whole-file diff spans two batches of the control.
        byte[] whole = new byte[200000];
        using (DiffStream stream = new DiffStream(1, WriteFile("b.dat", whole), "", "", out uiRetCode))
        {
            // 200000 zero bytes make 49 blocks, all literal because there is no definition: 8 +
            // 245 + 200000 = 200253.
            Assert.Equal(8 + 49 * 5 + 200000, stream.Length);
            Assert.Equal(stream.Length, ReadAll(stream).Length);
        }
    }

    [Fact]
    public void DiffFromByteArrayDefinitionsGivesTheCrcOfTheSource()
    {
        string filePath = WriteFile("crc.dat", Encoding.ASCII.GetBytes("123456789"));
        uint maxRev, minRev;
        byte[] definition = DiffAndDefine(filePath, "", out maxRev, out minRev);

        uint uiRetCode;
        using (DiffStream stream = new DiffStream(1, filePath, definition, new byte[0], out uiRetCode))
        {
            Assert.Equal(0u, uiRetCode);
            // This is the standard CRC-32 check value for "123456789", so GetCRC covers the source
            // file's content.
            Assert.Equal(0xCBF43926u, stream.GetCRC());
            // Diffed against its own definition, the single block becomes one 21-byte reference.
            Assert.Equal(8 + 21, stream.Length);
            Assert.Equal(29, ReadAll(stream).Length);
        }
    }

    [Fact]
    public void MissingSourceFileThrows()
    {
        uint uiRetCode;
        // The constructor throws, before any read, when the source file is missing.
        Assert.Throws<FileNotFoundException>(() => new DiffStream(1, Path.Combine(m_Folder, "none.dat"), new byte[0], new byte[0], out uiRetCode));
    }

    [Fact]
    public void SignalledCancelEventStopsTheNextRead()
    {
        uint uiRetCode;
        using (DiffStream stream = new DiffStream(1, WriteFile("c.dat", new byte[10]), "", "", out uiRetCode))
        {
            // The event is already signalled, so the first Read throws instead of producing data.
            stream.m_hCancelEvent = new ManualResetEvent(true);
            Assert.Throws<ThreadInterruptedException>(() => stream.Read(new byte[100], 0, 100));
        }
    }

    [Fact]
    public void UnchangedFileDiffsToReferencesOnlyAndKeepsItsRevisions()
    {
        byte[] data = new byte[10000];
        new Random(3).NextBytes(data);
        string filePath = WriteFile("u.dat", data);
        uint maxRev, minRev;
        byte[] first = DiffAndDefine(filePath, "", out maxRev, out minRev);
        Assert.Equal(new uint[] { 1, 1 }, new[] { maxRev, minRev });

        byte[] second = DiffAndDefine(filePath, filePath + ".lbd", out maxRev, out minRev);
        // 10000 bytes are 3 blocks (4096, 4096, 1808), all references: 8 + 63 = 71 bytes.
        Assert.Equal(8 + 3 * 21, new FileInfo(filePath + ".lbx").Length);
        // The two definitions agree past their 8-byte header.
        Assert.Equal(first.Skip(8), second.Skip(8));
        Assert.Equal(new uint[] { 1, 1 }, new[] { maxRev, minRev });
    }

    [Fact]
    public void EmptyFileDiffsToTheHeaderAlone()
    {
        string filePath = WriteFile("e.dat", new byte[0]);
        uint maxRev, minRev;
        // An empty file gives an 8-byte diff and an 8-byte definition, and still revisions 1..1.
        Assert.Equal(8, DiffAndDefine(filePath, "", out maxRev, out minRev).Length);
        Assert.Equal(8, new FileInfo(filePath + ".lbx").Length);
        Assert.Equal(new uint[] { 1, 1 }, new[] { maxRev, minRev });
    }
}
