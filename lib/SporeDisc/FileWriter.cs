namespace SporeDisc
{
    using System.IO;

    /// <summary>
    /// Appends a package of files after a stream's existing bytes: an Int32 count; per file its
    /// name, an Int64 length and its bytes; last, an Int64 with the offset where the package
    /// starts, so that a reader finds it from the end.
    /// </summary>
    public class FileWriter
    {
        private readonly Stream stream;

        public FileWriter(Stream stream)
        {
            this.stream = stream;
        }

        public void Write(string[] files)
        {
            var start = stream.Seek(0, SeekOrigin.End);
            var writer = new BinaryWriter(stream);
            writer.Write(files.Length);
            foreach (var file in files)
            {
                var bytes = File.ReadAllBytes(file);
                writer.Write(Path.GetFileName(file));
                writer.Write((long)bytes.Length);
                writer.Write(bytes);
            }
            writer.Write(start);
            writer.Flush();
        }
    }
}
