/*
 * Fixed 21-byte header for each stored record: a 4-byte data size, a 1-byte deleted flag and a
 * 16-byte hash, plus the file position it came from. Serialize writes the fields in that order,
 * and both Deserialize overloads read offsets 0, 4 and 5, so all three must change together.
 */
using System;
using System.IO;
using DraleRel.utils;

namespace DraleRel
{
    internal class DBObjectHeader
    {
        public int DataSize { get; set; }
        public Boolean Deleted { get; set; }
        public byte[] Hash { get; set; } = new byte[16];

        public long FileOffset { get; set; } = -1;
        /// <summary>
        /// 4 (int) + 1 (bool) + 16 = 21. Readers take this as the byte count to read, so Hash must
        /// stay exactly 16 bytes long.
        /// </summary>
        public static int Length { get { return sizeof(int) + sizeof(Boolean) + 16; } }
        public DBObjectHeader() { }
        public DBObjectHeader(DBObjectHeader original)
        {
            Deserialize(original.Serialize(), original.FileOffset);
        }
        public byte[] Serialize()
        {
            return MiscUtils.CombineByteArrays(new byte[][]
            {
            BitConverter.GetBytes(DataSize),  //DataSize
            BitConverter.GetBytes(Deleted),   //Deleted flag
            Hash                //Hash
            });
        }
        public void Deserialize(byte[] buffer, long offset)
        {
            FileOffset = offset;
            DataSize = BitConverter.ToInt32(buffer, 0);
            Deleted = BitConverter.ToBoolean(buffer, 4);
            Buffer.BlockCopy(buffer, 5, Hash, 0, 16);
        }

        public void Deserialize(Stream stream, long offset)
        {
            FileOffset = offset;
            stream.Seek(offset, SeekOrigin.Begin);
            byte[] data = new byte[DBObjectHeader.Length];
            stream.Read(data, 0, DBObjectHeader.Length);
            DataSize = BitConverter.ToInt32(data, 0);
            Deleted = BitConverter.ToBoolean(data, 4);
            Buffer.BlockCopy(data, 5, Hash, 0, 16);
        }


    }
}
