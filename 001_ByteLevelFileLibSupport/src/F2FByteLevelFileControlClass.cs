using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Force.Crc32;

namespace ByteLevelFileLibCPPATLLib
{
    /// <summary>
    /// The byte-level diff control: computes a file's difference against the definition of its stored
    /// version, hands the difference out in batches, and turns a received difference into the definition
    /// of the version it makes. Results: 0 success, 2 a file is missing, 13 data that does not parse,
    /// 1 any other failure.
    ///
    /// Formats (integers little-endian, as BinaryWriter writes them):
    /// - A file is cut into blocks of BlockSize bytes; the last one may be shorter.
    /// - Definition: int32 version, uint32 revision, then per block: uint32 revision of the difference
    ///   that carried the block's bytes, 16-byte MD5 of the block. An empty definition describes nothing.
    /// - Difference: int32 version, uint32 revision (the definition's revision + 1), then per block of the
    ///   file, in order: 0 + the definition's entry for that block (uint32 revision, MD5) when the block
    ///   is unchanged, else 1 + int32 length + the block's bytes. Against an empty definition every block
    ///   is literal data; an empty file gives the header alone.
    /// - A previous difference's definition, when one is given, describes the newer version and is
    ///   matched in place of the definition.
    /// - ComputeDiffDefinition reads a difference from a start offset in a file and writes the definition
    ///   of the version it makes; max/min revision are the newest and oldest block revisions that
    ///   definition refers to (the difference's own for an empty file; uint.MaxValue when it fails).
    /// - The CRC is the CRC-32 of the source file.
    /// </summary>
    public class F2FByteLevelFileControlClass
    {
        private const int BlockSize = 4096;

        private const int HeaderSize = 8;

        private const int EntrySize = 20;

        // The difference is built in a temporary file that goes away when it is closed.
        private FileStream m_DiffStream = null;

        public uint ComputeFileDiff_File(int Version, string FilePath, string DefinitionPath, string PreviousDiffDefinitionPath)
        {
            try
            {
                byte[] Definition = String.IsNullOrEmpty(DefinitionPath) ? new byte[0] : File.ReadAllBytes(DefinitionPath);
                byte[] PreviousDiffDefinition = String.IsNullOrEmpty(PreviousDiffDefinitionPath) ? new byte[0] : File.ReadAllBytes(PreviousDiffDefinitionPath);
                uint uiCRC;

                ComputeFileDiff(Version, FilePath, Definition, Definition.Length, PreviousDiffDefinition, PreviousDiffDefinition.Length, out uiCRC);
                return 0;
            }
            catch (Exception ex)
            {
                DiffStream_Close();
                return ErrorCode(ex);
            }
        }

        public uint ComputeFileDiff_ByteArray(int Version, string FilePath, ref object Definition, int DefinitionLength, ref object PreviousDiffDefinition, int PreviousDiffDefinitionLength, out uint CRC)
        {
            CRC = 0;
            try
            {
                ComputeFileDiff(Version, FilePath, (byte[])Definition, DefinitionLength, (byte[])PreviousDiffDefinition, PreviousDiffDefinitionLength, out CRC);
                return 0;
            }
            catch (Exception ex)
            {
                DiffStream_Close();
                return ErrorCode(ex);
            }
        }

        private void ComputeFileDiff(int Version, string FilePath, byte[] Definition, int DefinitionLength, byte[] PreviousDiffDefinition, int PreviousDiffDefinitionLength, out uint CRC)
        {
            CRC = 0;
            DiffStream_Close();

            if (PreviousDiffDefinitionLength > 0)
            {
                Definition = PreviousDiffDefinition;
                DefinitionLength = PreviousDiffDefinitionLength;
            }

            uint uiRevision = (DefinitionLength >= HeaderSize) ? BitConverter.ToUInt32(Definition, 4) : 0;
            int iEntries = (DefinitionLength >= HeaderSize) ? (DefinitionLength - HeaderSize) / EntrySize : 0;

            m_DiffStream = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, BlockSize, FileOptions.DeleteOnClose);
            BinaryWriter writer = new BinaryWriter(m_DiffStream);
            writer.Write(Version);
            writer.Write(uiRevision + 1);

            using (MD5 md5 = MD5.Create())
            using (BinaryReader reader = new BinaryReader(File.OpenRead(FilePath)))
            {
                byte[] block;
                for (int i = 0; (block = reader.ReadBytes(BlockSize)).Length > 0; i++)
                {
                    CRC = Crc32Algorithm.Append(CRC, block);

                    if (i < iEntries && SameHash(md5.ComputeHash(block), Definition, HeaderSize + i * EntrySize + 4))
                    {
                        writer.Write((byte)0);
                        writer.Write(Definition, HeaderSize + i * EntrySize, EntrySize);
                    }
                    else
                    {
                        writer.Write((byte)1);
                        writer.Write(block.Length);
                        writer.Write(block);
                    }
                }
            }

            writer.Flush();
            m_DiffStream.Position = 0;
        }

        public void GetDiffLength(out int LengthHigh, out uint LengthLow)
        {
            long lLength = (m_DiffStream == null) ? 0 : m_DiffStream.Length;

            LengthHigh = (int)(lLength >> 32);
            LengthLow = (uint)lLength;
        }

        // Hands out the next batch of the difference; 0 bytes once it is all read. The buffer index is
        // the caller's and is not used.
        public void GetDiffBytes2(int BufferIndex, byte[] Buffer, uint Size, out uint BytesRead)
        {
            BytesRead = (m_DiffStream == null) ? 0 : (uint)m_DiffStream.Read(Buffer, 0, (int)Size);
        }

        public void DiffStream_Close()
        {
            if (m_DiffStream != null)
            {
                m_DiffStream.Close();
                m_DiffStream = null;
            }
        }

        public uint ComputeDiffDefinition(int Version, string DiffPath, string DefinitionOutPath, int StartOffset, out uint MaxRevision, out uint MinRevision)
        {
            MaxRevision = MinRevision = uint.MaxValue;
            try
            {
                using (MD5 md5 = MD5.Create())
                using (BinaryReader reader = new BinaryReader(File.OpenRead(DiffPath)))
                using (BinaryWriter writer = new BinaryWriter(File.Create(DefinitionOutPath)))
                {
                    reader.BaseStream.Position = StartOffset;
                    if (reader.ReadInt32() != Version)
                    {
                        return 13;
                    }

                    uint uiRevision = reader.ReadUInt32();
                    uint uiMax = 0, uiMin = uint.MaxValue;

                    writer.Write(Version);
                    writer.Write(uiRevision);

                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        uint uiBlockRevision = uiRevision;
                        byte[] hash;

                        switch (reader.ReadByte())
                        {
                            case 0:
                                uiBlockRevision = reader.ReadUInt32();
                                hash = ReadExactly(reader, 16);
                                break;
                            case 1:
                                hash = md5.ComputeHash(ReadExactly(reader, reader.ReadInt32()));
                                break;
                            default:
                                throw new InvalidDataException("Unknown block kind in difference " + DiffPath);
                        }

                        writer.Write(uiBlockRevision);
                        writer.Write(hash);
                        uiMax = Math.Max(uiMax, uiBlockRevision);
                        uiMin = Math.Min(uiMin, uiBlockRevision);
                    }

                    if (uiMin == uint.MaxValue)
                    {
                        uiMax = uiMin = uiRevision;
                    }

                    MaxRevision = uiMax;
                    MinRevision = uiMin;
                }

                return 0;
            }
            catch (Exception ex)
            {
                return ErrorCode(ex);
            }
        }

        private static byte[] ReadExactly(BinaryReader reader, int Count)
        {
            byte[] bytes = reader.ReadBytes(Count);
            if (bytes.Length != Count)
            {
                throw new EndOfStreamException();
            }

            return bytes;
        }

        private static bool SameHash(byte[] Hash, byte[] Definition, int Offset)
        {
            for (int i = 0; i < Hash.Length; i++)
            {
                if (Hash[i] != Definition[Offset + i])
                {
                    return false;
                }
            }

            return true;
        }

        private static uint ErrorCode(Exception ex)
        {
            Trace.WriteLine("F2FByteLevelFileControl. " + ex.ToString());

            if (ex is FileNotFoundException)
            {
                return 2;
            }

            return (ex is EndOfStreamException || ex is InvalidDataException) ? 13u : 1u;
        }
    }
}
