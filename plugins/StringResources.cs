/*
 * Loads lookup tables of strings and numbers from resources embedded in the running assembly. Each
 * resource stream goes through PayloadDecoder.ReadPayload and is then parsed with a BinaryReader.
 * StringResources keys each string by a value derived from its offset in the stream.
 * ResourceArrays loads fixed sections of ints, longs, floats and doubles, and can also read one
 * typed array from a byte buffer. Each table is a nested class whose static Instance is built on
 * first use. After that, every lookup is a plain dictionary or array access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringResources
{
    private sealed class StringTable
    {
        /// <summary>
        /// Static initializers run in textual order, so lookup must stay above Instance. The
        /// constructor calls it, and if the order were swapped it would be null at that point.
        /// </summary>
        private static readonly StringLookup lookup = DecodeString;

        public static readonly StringTable Instance = new StringTable();

        private Dictionary<int, string> strings;

        private StringTable()
        {
            // The resource name is produced by lookup(0), which is DecodeString with key 0.
            Stream stream = PayloadDecoder.ReadPayload(Assembly.GetExecutingAssembly().GetManifestResourceStream(lookup(0)));
            long length = stream.Length;
            var reader = new BinaryReader(stream);
            strings = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                // The key is the offset before the string is read, plus 59 and XORed with 18595.
                // The first string at offset 0 gets (0 + 59) ^ 18595 = 18584. Two equal keys would
                // make Add throw.
                strings.Add(((int)stream.Position + 59) ^ 18595, reader.ReadString());
            }
        }

        public string Resolve(int id)
        {
            // An unknown id throws KeyNotFoundException.
            return strings[id];
        }
    }

    private delegate string StringLookup(int p0);

    public static string GetString(int id)
    {
        return StringTable.Instance.Resolve(id);
    }

    public static string DecodeString(int key)
    {
        char[] array = "àêäÐ".ToCharArray();
        int num = array.Length;
        while (--num >= 0)
        {
            // Each character is XORed with 136 and with the key, from the last character to the
            // first. The same key applied again restores the input.
            array[num] = (char)(array[num] ^ 136 ^ key);
        }

        return new string(array);
    }
}

internal class ResourceArrays
{
    private sealed class ArrayTable
    {
        /// <summary>
        /// This is declared before Instance for the same initialization-order reason as lookup in
        /// StringTable.
        /// </summary>
        private static readonly ResourceNameGetter nameGetter = DecodeName;

        public static readonly ArrayTable Instance = new ArrayTable();

        internal int[] ints;

        internal long[] longs;

        internal float[] floats;

        internal double[] doubles;

        private ArrayTable()
        {
            Stream stream = PayloadDecoder.ReadPayload(Assembly.GetExecutingAssembly().GetManifestResourceStream(nameGetter()));
            LoadArrays(stream);
        }

        private void LoadArrays(Stream stream)
        {
            var reader = new BinaryReader(stream);

            // Each section starts with a count XORed with its own constant. A count of zero or
            // less leaves that array null, and the matching Get method then throws
            // NullReferenceException.
            int count = reader.ReadInt32() ^ 1380945583;
            if (count > 0)
            {
                ints = new int[count];
                // Each section fills from the last index down to 0, so the first value in the
                // stream ends up at the highest index.
                while (--count >= 0)
                {
                    ints[count] = reader.ReadInt32() ^ 1782410584;
                }
            }

            count = reader.ReadInt32() ^ 1733508628;
            if (count > 0)
            {
                longs = new long[count];
                while (--count >= 0)
                {
                    // The int constant is widened to long before the XOR, so only the low 32 bits
                    // of each value change.
                    longs[count] = reader.ReadInt64() ^ 1368300424;
                }
            }

            count = reader.ReadInt32() ^ 224843001;
            if (count > 0)
            {
                floats = new float[count];
                while (--count >= 0)
                {
                    // Floats and doubles are read as stored, with no mask.
                    floats[count] = reader.ReadSingle();
                }
            }

            count = reader.ReadInt32() ^ 1813938630;
            if (count > 0)
            {
                doubles = new double[count];
                while (--count >= 0)
                {
                    doubles[count] = reader.ReadDouble();
                }
            }
        }

        internal static Array ReadArray(Stream stream)
        {
            var reader = new BinaryReader(stream);
            // The layout is a masked count, then a type name, then a one-byte type code, then the
            // elements. Codes 1 and 2 read the type name but do not use it.
            int count = reader.ReadInt32() ^ 1015528835;
            string typeName = reader.ReadString();
            byte typeCode = reader.ReadByte();

            if (typeCode == 1)
            {
                byte[] bytes = new byte[count];
                reader.Read(bytes, 0, count);
                return bytes;
            }

            if (typeCode == 2)
            {
                return reader.ReadChars(count);
            }

            // Type.GetType with throwOnError true throws if the name does not resolve. The element
            // type has to match what ReadValue returns for the code, or SetValue throws.
            Array array = Array.CreateInstance(Type.GetType(typeName, true), count);
            FillArray(typeCode, array, count, reader);
            return array;
        }

        private static void FillArray(byte typeCode, Array array, int count, BinaryReader reader)
        {
            for (int i = 0; i < count; i++)
            {
                array.SetValue(ReadValue(typeCode, reader), i);
            }
        }

        private static object ReadValue(byte typeCode, BinaryReader reader)
        {
            switch (typeCode)
            {
                case 3:
                    return reader.ReadBoolean();
                case 4:
                    return reader.ReadDouble();
                case 5:
                    return reader.ReadInt16();
                case 6:
                    return reader.ReadInt32();
                case 7:
                    return reader.ReadInt64();
                case 8:
                    return reader.ReadSByte();
                case 9:
                    return reader.ReadSingle();
                case 10:
                    return reader.ReadUInt16();
                case 11:
                    return reader.ReadUInt32();
                case 12:
                    return reader.ReadUInt64();
                case 13:
                    return reader.ReadDecimal();
                default:
                    // Codes outside 3 to 13 throw, and this happens on the first element.
                    throw new InvalidOperationException();
            }
        }
    }

    private delegate string ResourceNameGetter();

    public static int GetInt(int index)
    {
        // The first use of any Get method triggers the one-time load of all four sections.
        return ArrayTable.Instance.ints[index];
    }

    public static long GetLong(int index)
    {
        return ArrayTable.Instance.longs[index];
    }

    public static float GetFloat(int index)
    {
        return ArrayTable.Instance.floats[index];
    }

    public static double GetDouble(int index)
    {
        return ArrayTable.Instance.doubles[index];
    }

    public static Array LoadArray(byte[] data)
    {
        // The decoded stream is disposed once ReadArray returns.
        using (Stream stream = PayloadDecoder.ReadPayload(new MemoryStream(data)))
        {
            return ArrayTable.ReadArray(stream);
        }
    }

    public static string DecodeName()
    {
        char[] array = "\u001e/\f\u0015".ToCharArray();
        int num = array.Length;
        while (--num >= 0)
        {
            // Each character is XORed with 91 to give the name of the embedded resource that holds
            // the numeric tables.
            array[num] = (char)(array[num] ^ 91);
        }

        return new string(array);
    }
}
