/*
 * Builds UMD and EPUB files in memory, parses them with BookParser and checks content.txt line by
 * line. Control and Data write records in the layout the UMD reader expects, Zlib makes the text
 * blocks, and Page and Entry assemble the EPUB.
 */
namespace TaldaVia.Tests
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using TaldaVia.Manager.Utils;
    using TaldaVia.Service;
    using Xunit;

    public class BookParserTests : LibraryTest
    {
        [Fact]
        public void UmdGivesChapterTitlesAndTextsFromBlocksSplitInsideACharacter()
        {
            // Twelve bytes, since UTF-16 gives two bytes per character, so the second chapter
            // starts at offset 12.
            var first = Encoding.Unicode.GetBytes("甲乙\u2029丙丁\u2029");
            var text = first.Concat(Encoding.Unicode.GetBytes("戊己\u2029")).ToArray();
            var umd = new MemoryStream();
            var writer = new BinaryWriter(umd);
            writer.Write(0xDE9A9B89);
            Control(writer, 0x01, new byte[] { 1, 7, 0 });
            Control(writer, 0x02, Encoding.Unicode.GetBytes("书"));
            Control(writer, 0x0B, BitConverter.GetBytes(text.Length));
            // Announces check 0x3001 as the data record that holds chapter offsets 0 and 12.
            Control(writer, 0x83, BitConverter.GetBytes(0x3001));
            Data(writer, 0x3001, BitConverter.GetBytes(0).Concat(BitConverter.GetBytes(first.Length)).ToArray());
            Control(writer, 0x84, BitConverter.GetBytes(0x3002));
            var titles = new[] { "第一章", "第二章" }.Select(Encoding.Unicode.GetBytes);
            Data(writer, 0x3002, titles.SelectMany(o => new[] { (byte)o.Length }.Concat(o)).ToArray());
            // Five bytes cut the third character in half, and the 0xF1 record between the two
            // blocks must not break the join.
            Data(writer, 0x3003, Zlib(text.Take(5).ToArray()));
            Control(writer, 0xF1, new byte[16]);
            Data(writer, 0x3004, Zlib(text.Skip(5).ToArray()));
            // Records whose ids the parser does not act on, such as 0x02, 0x0B and this one, are
            // only skipped by their length.
            Control(writer, 0x0C, BitConverter.GetBytes((uint)umd.Length + 9));

            var lines = ParseToLines("书.umd", umd.ToArray());

            // Titles come before their chapters, and the separator ending the first chapter leaves
            // no empty line.
            Assert.Equal(new[] { "第一章", "甲乙", "丙丁", "第二章", "戊己" }, lines);
        }

        [Fact]
        public void EpubGivesTheDocumentsInSpineOrderWithoutTags()
        {
            var epub = new MemoryStream();
            using (var zip = new ZipArchive(epub, ZipArchiveMode.Create, true))
            {
                Entry(zip, "META-INF/container.xml", "<container xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"OEBPS/content.opf\" /></rootfiles></container>");
                // The manifest lists b before a, so getting a then b shows that the spine decides
                // the order.
                Entry(zip, "OEBPS/content.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\"><manifest><item id=\"b\" href=\"text/b.xhtml\" /><item id=\"a\" href=\"text/a.xhtml\" /></manifest><spine><itemref idref=\"a\" /><itemref idref=\"b\" /></spine></package>");
                Entry(zip, "OEBPS/text/a.xhtml", Page("<h1>第一章</h1>\n<p>甲&nbsp;乙</p>"));
                Entry(zip, "OEBPS/text/b.xhtml", Page("<div><p>丙<br/>丁 <b>戊</b></p></div>"));
            }

            var lines = ParseToLines("书.epub", epub.ToArray());

            // The head's title never appears, br splits a line, and the bold tag vanishes while
            // the space before it stays.
            Assert.Equal(new[] { "第一章", "甲\u00A0乙", "丙", "丁 戊" }, lines);
        }

        [Fact]
        public void UmdThatIsNotATextUmdIsRefused()
        {
            var pictures = new MemoryStream();
            var writer = new BinaryWriter(pictures);
            writer.Write(0xDE9A9B89);
            Control(writer, 0x01, new byte[] { 2, 7, 0 });

            // Bytes that don't start with the signature, and a 0x01 record whose first data byte
            // is 2, are both refused.
            Assert.Throws<InvalidDataException>(() => ParseToLines("文本.umd", Encoding.UTF8.GetBytes("不是UMD")));
            Assert.Throws<InvalidDataException>(() => ParseToLines("图片.umd", pictures.ToArray()));
        }

        private string[] ParseToLines(string name, byte[] bytes)
        {
            // Written inside the temp library, so LibraryTest's cleanup removes it.
            var path = Path.Combine(Globals.LibraryFolder, name);
            File.WriteAllBytes(path, bytes);
            var book = BookParser.Parse(path, Guid.NewGuid());
            return File.ReadAllLines(Path.Combine(Globals.GetBookFolder(book.Guid), "content.txt"));
        }

        private static void Control(BinaryWriter writer, ushort id, byte[] data)
        {
            writer.Write((byte)'#');
            writer.Write(id);
            writer.Write((byte)0);
            // The length byte counts the five header bytes, as the reader's position += length
            // requires.
            writer.Write((byte)(5 + data.Length));
            writer.Write(data);
        }

        private static void Data(BinaryWriter writer, uint check, byte[] data)
        {
            writer.Write((byte)'$');
            writer.Write(check);
            writer.Write((uint)(9 + data.Length));
            writer.Write(data);
        }

        private static byte[] Zlib(byte[] bytes)
        {
            var stream = new MemoryStream();
            // ZLibStream adds the two-byte header the reader skips and the trailing checksum it
            // never reads.
            using (var zlib = new ZLibStream(stream, CompressionLevel.Optimal))
            {
                zlib.Write(bytes);
            }
            return stream.ToArray();
        }

        private static string Page(string body)
        {
            // A head with a title comes before the body, so the body-stripping step is exercised.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<!DOCTYPE html>\n<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>标题</title></head>\n<body>\n" + body + "\n</body></html>";
        }

        private static void Entry(ZipArchive zip, string name, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
        }
    }
}
