using System;
using System.IO;
using System.Text;

namespace SequencingFiles
{
    /// <summary>
    /// Builds and reads the optional-field (tag) bytes of a BAM record: a two-letter tag, a type
    /// letter and the value.
    /// </summary>
    public class TagUtils
    {
        private readonly MemoryStream _tags = new MemoryStream();

        public void Clear()
        {
            _tags.SetLength(0);
        }

        /// <summary>
        /// Adds a Z (text) tag; a null value is written as empty text.
        /// </summary>
        public void AddStringTag(string tag, string value)
        {
            AddTagName(tag, 'Z');
            byte[] bytes = Encoding.ASCII.GetBytes(value ?? string.Empty);
            _tags.Write(bytes, 0, bytes.Length);
            _tags.WriteByte(0);
        }

        /// <summary>
        /// Adds an i (signed 32-bit) tag.
        /// </summary>
        public void AddIntTag(string tag, int value)
        {
            AddTagName(tag, 'i');
            _tags.Write(BitConverter.GetBytes(value), 0, 4);
        }

        private void AddTagName(string tag, char type)
        {
            _tags.WriteByte((byte)tag[0]);
            _tags.WriteByte((byte)tag[1]);
            _tags.WriteByte((byte)type);
        }

        public byte[] ToBytes()
        {
            return _tags.ToArray();
        }

        /// <summary>
        /// Returns the value of a Z or H tag in BAM tag bytes, or null when the tag is absent.
        /// </summary>
        public static string GetStringTag(byte[] tagData, string tag)
        {
            if (tagData == null)
                return null;
            int i = 0;
            while (i + 3 <= tagData.Length)
            {
                bool match = tagData[i] == tag[0] && tagData[i + 1] == tag[1];
                char type = (char)tagData[i + 2];
                i += 3;
                if (type == 'Z' || type == 'H')
                {
                    int end = Array.IndexOf(tagData, (byte)0, i);
                    if (end < 0)
                        end = tagData.Length;
                    if (match)
                        return Encoding.ASCII.GetString(tagData, i, end - i);
                    i = end + 1;
                }
                else if (type == 'B')
                {
                    int count = BitConverter.ToInt32(tagData, i + 1);
                    i += 5 + count * ValueSize((char)tagData[i]);
                }
                else
                {
                    i += ValueSize(type);
                }
            }
            return null;
        }

        private static int ValueSize(char type)
        {
            switch (type)
            {
                case 'A':
                case 'c':
                case 'C':
                    return 1;
                case 's':
                case 'S':
                    return 2;
                case 'i':
                case 'I':
                case 'f':
                    return 4;
                default:
                    throw new InvalidDataException(String.Format("Unknown BAM tag type '{0}'", type));
            }
        }
    }
}
