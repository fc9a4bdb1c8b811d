using System.Collections.Generic;

namespace Ralverix.Update
{
    /// <summary>
    /// The signed release list as Format.Verify reads it. Field names are the JSON names.
    /// </summary>
    public sealed class Release
    {
        public int version;
        public List<Asset> files;
    }

    public sealed class Asset
    {
        public string path, sha256;
        public long size;
        public List<Chunk> chunks;
    }

    /// <summary>
    /// One piece of a file of at most Engine.ChunkSize bytes, served as a zip holding one entry
    /// named "data".
    /// </summary>
    public sealed class Chunk
    {
        public int size;
        public string sha256, zip, zipSha256;
        public long zipSize;
    }
}
