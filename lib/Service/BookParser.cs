/*
 * Turns a book file into UTF-8 text in content.txt under the book's library folder and returns the
 * Book for it. UMD files have their zlib text blocks joined and cut into titled chapters. EPUB
 * files are read in spine order with their XHTML reduced to lines. Any other file is read as text.
 * The hash comes from the source file, not from content.txt.
 */
namespace TaldaVia.Service
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;
    using TaldaVia.Manager.Utils;
    using TaldaVia.Model;

    public static class BookParser
    {
        /// <summary>
        /// Writes the book's text as UTF-8 to content.txt in the book's folder and returns the
        /// book under the given Guid.
        /// </summary>
        public static Book Parse(string path, Guid guid)
        {
            var folder = Globals.GetBookFolder(guid);
            Directory.CreateDirectory(folder);
            string text;
            // The extension is lowercased first, so .UMD reaches the UMD reader and .TXT the
            // plain-text path.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".umd":
                    text = ReadUmd(File.ReadAllBytes(path));
                    break;
                case ".epub":
                    text = ReadEpub(path);
                    break;
                default:
                    // ReadAllText honours a byte order mark and otherwise reads UTF-8. The write
                    // below produces UTF-8 without a BOM, whatever encoding came in.
                    text = File.ReadAllText(path);
                    break;
            }
            File.WriteAllText(Path.Combine(folder, "content.txt"), text);
            return new Book()
            {
                Guid = guid,
                Name = Path.GetFileNameWithoutExtension(path),
                OriginalHash = HashHelper.HashFile(path)
            };
        }

        private static string ReadUmd(byte[] data)
        {
            // Anything shorter than four bytes, or not starting with this signature, is refused
            // before any record is read.
            if (data.Length < 4 || BitConverter.ToUInt32(data, 0) != 0xDE9A9B89)
            {
                throw new InvalidDataException("不是UMD文件");
            }
            // Control records announce the check numbers of the data records that hold their
            // data; every other data record is a zlib block of the text.
            var announced = new Dictionary<uint, int>();
            var records = new Dictionary<int, byte[]>();
            var text = new MemoryStream();
            // Records follow one another with no gap: '#' starts a control record, '$' a data
            // record, and any other byte is an error.
            int position = 4;
            while (position < data.Length)
            {
                if (data[position] == '#')
                {
                    // Control layout: a UInt16 id at +1, the whole length including the five
                    // header bytes as one byte at +4, and data from +5.
                    int id = BitConverter.ToUInt16(data, position + 1);
                    int length = data[position + 4];
                    if (id == 0x01 && data[position + 5] != 1)
                    {
                        throw new InvalidDataException("不支持图片UMD文件");
                    }
                    if (id == 0x81 || id == 0x82 || id == 0x83 || id == 0x84 || id == 0x87)
                    {
                        // These records end with the check number of the data record that holds
                        // their data. This is how the chapter offsets (0x83) and titles (0x84) are
                        // found by id later.
                        announced[BitConverter.ToUInt32(data, position + length - 4)] = id;
                    }
                    position += length;
                }
                else if (data[position] == '$')
                {
                    var check = BitConverter.ToUInt32(data, position + 1);
                    // Data layout: a UInt32 check at +1, the whole length including the nine
                    // header bytes as a UInt32 at +5, and the payload from +9.
                    int length = (int)BitConverter.ToUInt32(data, position + 5);
                    int id;
                    if (announced.TryGetValue(check, out id))
                    {
                        records[id] = data.Skip(position + 9).Take(length - 9).ToArray();
                    }
                    else
                    {
                        // +11 skips the record header and the two-byte zlib header, since
                        // DeflateStream reads raw deflate and stops at the end of the deflate
                        // data. Blocks are appended to one stream in file order.
                        using (var block = new DeflateStream(new MemoryStream(data, position + 11, length - 11), CompressionMode.Decompress))
                        {
                            block.CopyTo(text);
                        }
                    }
                    position += length;
                }
                else
                {
                    throw new InvalidDataException("UMD文件已损坏");
                }
            }

            // Decoding waits until all blocks are joined, so a UTF-16 character split across two
            // blocks still decodes whole.
            var bytes = text.ToArray();
            var offsets = new List<int>();
            byte[] chapters;
            if (records.TryGetValue(0x83, out chapters))
            {
                // The record holds UInt32 byte offsets into the joined text; a trailing remainder
                // of under four bytes is ignored.
                for (int i = 0; i + 4 <= chapters.Length; i += 4)
                {
                    offsets.Add((int)BitConverter.ToUInt32(chapters, i));
                }
            }
            var titles = new List<string>();
            byte[] titleData;
            if (records.TryGetValue(0x84, out titleData))
            {
                // Each title is a length byte followed by that many UTF-16 bytes, so each step
                // moves one plus that length.
                for (int i = 0; i < titleData.Length; i += 1 + titleData[i])
                {
                    titles.Add(Encoding.Unicode.GetString(titleData, i + 1, titleData[i]));
                }
            }
            if (offsets.Count == 0)
            {
                offsets.Add(0);
            }
            var content = new StringBuilder();
            for (int i = 0; i < offsets.Count; i++)
            {
                // Each chapter ends at the next offset, and the last at the end of the text:
                // offsets 0 and 12 over 18 bytes give bytes 0-12 and 12-18.
                int end = i + 1 < offsets.Count ? offsets[i + 1] : bytes.Length;
                if (i < titles.Count)
                {
                    content.AppendLine(titles[i]);
                }
                // U+2029 separators become line breaks and trailing ones are trimmed, so no
                // chapter ends in an empty line.
                content.AppendLine(Encoding.Unicode.GetString(bytes, offsets[i], end - offsets[i]).Replace("\u2029", Environment.NewLine).TrimEnd());
            }
            return content.ToString();
        }

        private static string ReadEpub(string path)
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                var container = LoadXml(zip, "META-INF/container.xml");
                var opfPath = container.Descendants().First(o => o.Name.LocalName == "rootfile").Attribute("full-path").Value;
                var opf = LoadXml(zip, opfPath);
                // Hrefs are relative to the package document's folder. Backslashes become zip
                // separators, and an empty folder means the package sits at the zip root.
                var folder = Path.GetDirectoryName(opfPath).Replace('\\', '/');
                var items = opf.Descendants().Where(o => o.Name.LocalName == "item")
                    .ToDictionary(o => o.Attribute("id").Value, o => o.Attribute("href").Value);
                var content = new StringBuilder();
                foreach (var itemref in opf.Descendants().Where(o => o.Name.LocalName == "itemref"))
                {
                    var href = items[itemref.Attribute("idref").Value];
                    string html;
                    using (var reader = new StreamReader(zip.GetEntry(folder.Length == 0 ? href : folder + "/" + href).Open()))
                    {
                        html = reader.ReadToEnd();
                    }
                    // Only the body is text; white space folds as in HTML, block ends break lines.
                    html = Regex.Replace(html, @"^.*?<body[^>]*>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    // Whitespace, source line breaks included, folds first, so only br and block
                    // end tags start new lines.
                    html = Regex.Replace(html, @"\s+", " ");
                    html = Regex.Replace(html, @"<(br|/p|/div|/h[1-6]|/li)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
                    // Entities are decoded last, so a non-breaking space survives the folding
                    // inside a line. Lines left empty after trimming are dropped.
                    html = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", string.Empty));
                    foreach (var line in html.Split('\n').Select(o => o.Trim()).Where(o => o.Length > 0))
                    {
                        content.AppendLine(line);
                    }
                }
                return content.ToString();
            }
        }

        private static XDocument LoadXml(ZipArchive zip, string name)
        {
            using (var stream = zip.GetEntry(name).Open())
            {
                return XDocument.Load(stream);
            }
        }
    }
}
