/*
 * Writes a seeded random file and streams its diff through DiffStream into the .lbx file, then
 * turns that file into an .lbd definition with ComputeDiffDefinition. It then overwrites 10 bytes
 * and diffs again against the .lbd path. The first diff must be saved before the definition step,
 * which reads it from diffPath.
 */
using System;
using System.IO;
using ByteLevelFileLibCPPATLLib;
using ByteLevelFileLibSupport;

namespace DiffStreamExample
{
    /// <summary>
    /// Diffs a 20000-byte file against no definition, makes the definition of that version from the
    /// diff, changes 10 bytes in the middle of the file and diffs it again against that definition,
    /// printing each stream's Length and the bytes read through DiffStream.Read. Argument: [folder].
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // All three files go in this folder and are overwritten on each run.
            string folder = args.Length > 0 ? args[0] : Path.GetTempPath();
            string filePath = Path.Combine(folder, "DiffStreamExample.dat");
            string diffPath = Path.Combine(folder, "DiffStreamExample.lbx");
            string definitionPath = Path.Combine(folder, "DiffStreamExample.lbd");

            byte[] data = new byte[20000];
            // Seed 1 gives the same 20000 bytes on every run.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(filePath, data);

            uint uiRetCode;
            // Empty definition arrays diff the file against no earlier version.
            using (DiffStream stream = new DiffStream(1, filePath, new byte[0], new byte[0], out uiRetCode))
            {
                Console.WriteLine("Diff against no definition: result {0}, CRC {1:X8}", uiRetCode, stream.GetCRC());
                File.WriteAllBytes(diffPath, ReadAll(stream));
            }

            uint maxRev, minRev;
            uint uiDefRetCode = new F2FByteLevelFileControlClass().ComputeDiffDefinition(1, diffPath, definitionPath, 0, out maxRev, out minRev);
            Console.WriteLine("Definition: result {0}, {1} bytes, revisions {2}..{3}", uiDefRetCode, new FileInfo(definitionPath).Length, minRev, maxRev);

            using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Write))
            {
                // Writes 10 zero bytes at offset 10000; FileMode.Open does not truncate, so the
                // file stays 20000 bytes long.
                file.Position = 10000;
                file.Write(new byte[10], 0, 10);
            }

            using (DiffStream stream = new DiffStream(1, filePath, definitionPath, "", out uiRetCode))
            {
                Console.WriteLine("Diff of the changed file against the definition: result {0}", uiRetCode);
                // The returned bytes are dropped; this read is only for the lines ReadAll prints.
                ReadAll(stream);
            }
        }

        static byte[] ReadAll(DiffStream stream)
        {
            Console.WriteLine("  Length {0}", stream.Length);
            MemoryStream bytes = new MemoryStream();
            byte[] buffer = new byte[8192];
            int iRead;
            while ((iRead = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Shows at most the first 16 bytes of each chunk as hex.
                Console.WriteLine("  Read {0} bytes: {1}...", iRead, BitConverter.ToString(buffer, 0, Math.Min(iRead, 16)));
                bytes.Write(buffer, 0, iRead);
            }
            Console.WriteLine("  {0} bytes read in all", bytes.Length);
            return bytes.ToArray();
        }
    }
}
