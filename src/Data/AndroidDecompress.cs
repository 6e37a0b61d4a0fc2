/*
 * Walks the chunks of an Android binary XML document and replays them into an XmlWriter, giving an
 * XML text fragment. Element and attribute names are looked up by index in the Strings list, so a
 * string-pool chunk must come before the element chunks that use it. An index the list does not
 * hold reads as an empty string. Chunks of any other type are stepped over by their size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace SignageApp.Data
{
    /// <summary>
    /// Turns an APK's binary AndroidManifest.xml (Android's binary XML chunks: a string pool and
    /// element chunks) into XML text. Attributes are written by their plain name, without the
    /// android: prefix, so /manifest/@versionName can be read.
    /// </summary>
    class AndroidDecompress
    {
        /// <summary>
        /// Chunk type codes are compared against the 16-bit type at the start of each chunk.
        /// </summary>
        private const int StringPoolType = 0x0001;
        private const int StartElementType = 0x0102;
        private const int EndElementType = 0x0103;
        /// <summary>
        /// This bit in the string pool's flags word selects UTF-8 string data instead of UTF-16.
        /// </summary>
        private const int Utf8Flag = 0x100;

        /// <summary>
        /// Each pool that is read appends to this list, and it is never cleared, so one instance
        /// keeps the strings of every pool it has read, in order.
        /// </summary>
        private List<string> Strings = new List<string>();

        public string decompressXML(byte[] xml)
        {
            StringBuilder Result = new StringBuilder();
            XmlWriter Writer = XmlWriter.Create(Result, new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment });

            // The file header is 8 bytes; chunks follow until the size it gives.
            int End = Math.Min(BitConverter.ToInt32(xml, 4), xml.Length);
            // The first chunk starts right after the file header, whose size is the 16-bit value
            // at offset 2.
            int Pos = BitConverter.ToUInt16(xml, 2);
            // A full 8-byte chunk header must fit before End. End is capped at the array length,
            // so a size field larger than the data cannot carry the walk past it.
            while (Pos + 8 <= End)
            {
                int ChunkType = BitConverter.ToUInt16(xml, Pos);
                int HeaderSize = BitConverter.ToUInt16(xml, Pos + 2);
                int ChunkSize = BitConverter.ToInt32(xml, Pos + 4);
                // A zero or negative size would leave Pos where it is or move it back, so the walk
                // stops here.
                if (ChunkSize <= 0) { break; }

                switch (ChunkType)
                {
                    case StringPoolType:
                        ReadStringPool(xml, Pos);
                        break;
                    case StartElementType:
                        // Ext is where the element data begins, after the chunk header. Offset 4
                        // holds the name's pool index, and offsets 8, 10 and 12 hold the attribute
                        // start, size and count.
                        int Ext = Pos + HeaderSize;
                        Writer.WriteStartElement(GetString(BitConverter.ToInt32(xml, Ext + 4)));
                        int AttributeStart = BitConverter.ToUInt16(xml, Ext + 8);
                        int AttributeSize = BitConverter.ToUInt16(xml, Ext + 10);
                        int AttributeCount = BitConverter.ToUInt16(xml, Ext + 12);
                        for (int i = 0; i < AttributeCount; i++)
                        {
                            // Attributes lie back to back from AttributeStart, each AttributeSize
                            // bytes long. For example, with start 20 and size 20, attribute 2 sits
                            // at Ext + 60. The name index at offset 4 is written without any
                            // namespace prefix.
                            int Attr = Ext + AttributeStart + i * AttributeSize;
                            Writer.WriteAttributeString(GetString(BitConverter.ToInt32(xml, Attr + 4)), GetAttributeValue(xml, Attr));
                        }
                        break;
                    case EndElementType:
                        // Closes the most recently opened element; the end chunk's own name is not
                        // read.
                        Writer.WriteEndElement();
                        break;
                }
                Pos += ChunkSize;
            }
            // Flushing moves buffered output into the StringBuilder before it is read. The writer
            // is not closed, so elements still open at this point stay unclosed in the text.
            Writer.Flush();
            return Result.ToString();
        }

        private void ReadStringPool(byte[] xml, int Pos)
        {
            // The pool header holds the string count at +8, the flags at +16 and the string data's
            // offset from the chunk start at +20. The offset table follows the header, whose size
            // is at +2.
            int Count = BitConverter.ToInt32(xml, Pos + 8);
            int Flags = BitConverter.ToInt32(xml, Pos + 16);
            int StringsStart = Pos + BitConverter.ToInt32(xml, Pos + 20);
            int Offsets = Pos + BitConverter.ToUInt16(xml, Pos + 2);
            for (int i = 0; i < Count; i++)
            {
                // Each table entry is a 32-bit offset counted from the start of the string data.
                int At = StringsStart + BitConverter.ToInt32(xml, Offsets + i * 4);
                if ((Flags & Utf8Flag) != 0)
                {
                    // UTF-8: the UTF-16 length, then the byte length, each one or two bytes.
                    At += (xml[At] & 0x80) != 0 ? 2 : 1;
                    // This is the byte length. A set high bit makes it a 15-bit value over two
                    // bytes: bytes 0x81 0x2C give (0x01 << 8) | 0x2C = 300, and At moves past both
                    // bytes.
                    int Length = xml[At] & 0x7F;
                    if ((xml[At] & 0x80) != 0) { Length = (Length << 8) | xml[At + 1]; At += 2; } else { At += 1; }
                    Strings.Add(Encoding.UTF8.GetString(xml, At, Length));
                }
                else
                {
                    // UTF-16: the length in characters, in one or two 16-bit words.
                    int Length = BitConverter.ToUInt16(xml, At);
                    // With the top bit set, the length spans two words: 0x8001 followed by 0x0005
                    // gives (0x0001 << 16) | 5 = 65541 characters.
                    if ((Length & 0x8000) != 0) { Length = ((Length & 0x7FFF) << 16) | BitConverter.ToUInt16(xml, At + 2); At += 4; } else { At += 2; }
                    // Length counts characters, so the byte count is twice it.
                    Strings.Add(Encoding.Unicode.GetString(xml, At, Length * 2));
                }
            }
        }

        private string GetString(int Index)
        {
            // A negative index, such as -1 for no string, or one past the list gives an empty
            // string.
            return Index >= 0 && Index < Strings.Count ? Strings[Index] : "";
        }

        /// <summary>
        /// An attribute is namespace, name, raw string, then a typed value (size, 0, type, data).
        /// </summary>
        private string GetAttributeValue(byte[] xml, int Attr)
        {
            // The value fields sit at offsets 8, 15 and 16: the raw string index, the type byte
            // and the 32-bit data.
            int RawValue = BitConverter.ToInt32(xml, Attr + 8);
            int DataType = xml[Attr + 15];
            int Data = BitConverter.ToInt32(xml, Attr + 16);
            // A raw string index of 0 or more wins over the typed value; the type is consulted
            // only when the index is negative.
            if (RawValue >= 0) { return GetString(RawValue); }
            // Type 0x03 treats Data as a pool index. Type 0x01 prints @0x plus eight hex digits,
            // 0x11 prints 0x plus eight hex digits (data 16 gives 0x00000010), and 0x12 prints
            // true for any non-zero data. Any other type prints the data in decimal.
            switch (DataType)
            {
                case 0x03: return GetString(Data);
                case 0x01: return "@0x" + Data.ToString("X8");
                case 0x11: return "0x" + Data.ToString("X8");
                case 0x12: return Data != 0 ? "true" : "false";
                default: return Data.ToString();
            }
        }
    }
}
