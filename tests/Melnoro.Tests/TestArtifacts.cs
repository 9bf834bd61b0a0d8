namespace Melnoro.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Melnoro.Compression;
    using Newtonsoft.Json;

    /// <summary>
    /// Writes artifacts in the two manifest formats the artifact builds read.
    /// </summary>
    internal static class TestArtifacts
    {
        /// <summary>
        /// The files of a small game build, by relative path as a Windows build names them.
        /// </summary>
        public static Dictionary<string, byte[]> GameFiles()
        {
            return new Dictionary<string, byte[]>
            {
                ["Game.exe"] = Encoding.ASCII.GetBytes("game executable"),
                [@"bin\engine.dll"] = Enumerable.Range(0, 100_000).Select(i => (byte)(i * 7)).ToArray(),
                [@"data\levels\level1.pak"] = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("level one ", 5000))),
            };
        }

        /// <summary>
        /// A V1 artifact: each file stored uncompressed, Manifest.txt, and DeployedPaths.txt
        /// deploying everything.
        /// </summary>
        public static string WriteV1(string folder, Dictionary<string, byte[]> files)
        {
            var manifest = new StringBuilder();
            foreach (var file in files)
            {
                WriteFile(folder, file.Key, file.Value);
                manifest.Append(Md5(file.Value)).Append(' ').Append(file.Value.Length).Append(" U ").Append(file.Key).Append('\n');
            }

            File.WriteAllText(Path.Combine(folder, "Manifest.txt"), manifest.ToString());
            File.WriteAllText(Path.Combine(folder, "DeployedPaths.txt"), "**\n");
            return folder;
        }

        /// <summary>
        /// A V2 artifact: all files gzip-compressed, one chunk each, into one source blob, with a
        /// Manifest.bin of magic, version 1, algorithm name and the gzip-compressed JSON.
        /// </summary>
        public static string WriteV2(string folder, Dictionary<string, byte[]> files)
        {
            var blob = new MemoryStream();
            var chunks = new List<object>();
            var targets = new List<object>();
            foreach (var file in files)
            {
                if (file.Value.Length == 0)
                {
                    // An empty file has no chunk, and its token no digest.
                    targets.Add(new { RelativePath = file.Key, FileSize = 0, MD5Chunks = "18", SourceReferences = new object[0] });
                    continue;
                }

                byte[] compressed = Compress(file.Value);
                chunks.Add(new { Algorithm = "Gzip", SourceOffset = blob.Length, CompressedSize = compressed.Length, TargetOffset = 0, UncompressedSize = file.Value.Length });
                blob.Write(compressed, 0, compressed.Length);
                // The chunk-size byte, 24 for 16 MiB chunks, then the MD5 of the one chunk.
                targets.Add(new { RelativePath = file.Key, FileSize = file.Value.Length, MD5Chunks = "18" + Md5(file.Value), SourceReferences = new[] { new { SourceIndex = 0, ChunkIndices = new[] { chunks.Count - 1 } } } });
            }

            byte[] blobBytes = blob.ToArray();
            WriteFile(folder, "Source.blob", blobBytes);
            var root = new
            {
                SourceFiles = new[] { new { RelativePath = "Source.blob", FileSize = blobBytes.Length, MD5 = Md5(blobBytes), Chunks = chunks } },
                TargetFiles = targets,
                DeployedPaths = new[] { "**" },
            };
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(root));
            var manifest = new MemoryStream();
            manifest.Write(Encoding.ASCII.GetBytes("PHXM"));
            manifest.Write(BitConverter.GetBytes(1));
            manifest.Write(Encoding.UTF8.GetBytes("Gzip\0"));
            manifest.Write(BitConverter.GetBytes(json.Length));
            manifest.Write(Compress(json));
            File.WriteAllBytes(Path.Combine(folder, "Manifest.bin"), manifest.ToArray());
            return folder;
        }

        /// <summary>
        /// Serves every file of the folder from the server under the given path.
        /// </summary>
        public static string Serve(TestServer server, string folder, string urlPath)
        {
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                server.Files["/" + urlPath + "/" + Path.GetRelativePath(folder, file).Replace('\\', '/')] = File.ReadAllBytes(file);
            }

            return server.Root + urlPath;
        }

        public static string LocalPath(string folder, string relativePath)
        {
            return Path.Combine(folder, relativePath.Replace('\\', Path.DirectorySeparatorChar));
        }

        private static void WriteFile(string folder, string relativePath, byte[] data)
        {
            string path = LocalPath(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        private static byte[] Compress(byte[] data)
        {
            byte[] target = new byte[data.Length + 1024];
            ulong size = Algorithms.Compress(CompressionAlgorithm.Gzip, data, 0, (ulong)data.Length, target, 0, (ulong)target.Length);
            return target.Take((int)size).ToArray();
        }

        private static string Md5(byte[] data)
        {
            return Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(data));
        }
    }
}
