// Stand-in for the LibDescent.Data library: HOG archives with the DHF signature.
using System.Text;

namespace LibDescent.Data
{
    public class HOGFile
    {
        public List<HOGLump> Lumps { get; } = [];
        public int NumLumps => Lumps.Count;

        public HOGFile()
        {
        }

        /// <summary>
        /// Reads the signature, then lumps back to back: a 13-byte name, a size and the data.
        /// </summary>
        public HOGFile(Stream stream)
        {
            var reader = new BinaryReader(stream);
            if (Encoding.ASCII.GetString(reader.ReadBytes(3)) != "DHF")
                throw new InvalidDataException("Not a HOG archive");
            while (stream.Position < stream.Length)
            {
                byte[] name = reader.ReadBytes(13);
                int size = reader.ReadInt32();
                byte[] data = new byte[size];
                stream.ReadExactly(data);
                int end = Array.IndexOf(name, (byte)0);
                Lumps.Add(new HOGLump(Encoding.ASCII.GetString(name, 0, end < 0 ? name.Length : end), data));
            }
        }

        public byte[] GetLumpData(int index) => Lumps[index].Data;

        public Stream GetLumpAsStream(int index) => new MemoryStream(Lumps[index].Data, false);

        public void Write(Stream stream)
        {
            var writer = new BinaryWriter(stream);
            writer.Write(Encoding.ASCII.GetBytes("DHF"));
            foreach (var lump in Lumps)
            {
                byte[] name = new byte[13];
                Encoding.ASCII.GetBytes(lump.Name, name);
                writer.Write(name);
                writer.Write(lump.Size);
                writer.Write(lump.Data);
            }
            writer.Flush();
        }
    }

    public class HOGLump
    {
        public string Name { get; set; }
        public byte[] Data { get; set; }
        /// <summary>
        /// The size written into the archive: keep it equal to Data's length.
        /// </summary>
        public int Size { get; set; }

        public HOGLump(string name, byte[] data)
        {
            Name = name;
            Data = data;
            Size = data.Length;
        }

        /// <summary>
        /// A level's data starts with the signature LVLP.
        /// </summary>
        public static bool IsLevel(byte[] data) => data.Length >= 4 && Encoding.ASCII.GetString(data, 0, 4) == "LVLP";
    }
}
