/*
 * Reads the file list. ReadList opens the bundle at the list's hash path under a folder, copies
 * the bytes of the list asset, and unloads the bundle before returning a reader over the copy.
 * Load then reads 20-byte records (a uint key and a 16-byte hash) until the stream ends.
 */
using System.IO;
using UnityEngine;

namespace Module
{
    public static class File
    {
        public delegate void Loader(uint key, byte[] hash);

        // Records of the file list: key, 16-byte hash.
        public static void Load(byte[] list, Loader loader)
        {
            using (var reader = ReadList("files/", list))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                    loader(reader.ReadUInt32(), reader.ReadBytes(16));
            }
        }

        internal static BinaryReader ReadList(string folder, byte[] list)
        {
            var bundle = Resource.Open(folder + Path.GetHashPath(list));
            var bytes = bundle.LoadAsset<TextAsset>("Assets/" + Path.ListAsset).bytes;
            bundle.Unload(true);
            return new BinaryReader(new MemoryStream(bytes));
        }
    }
}
