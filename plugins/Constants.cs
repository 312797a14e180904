/*
 * Serves numeric constants and typed arrays from binary data. The nested ResourceTables singleton
 * is built on first use: it resolves a manifest resource name, passes that resource stream through
 * PayloadDecoder.ReadPayload, and reads four counted tables of int, long, float and double values.
 * The Get methods index those tables directly. Deserialize sends a byte array through the same
 * ReadPayload step and reads one typed array with ReadArray.
 */
using System;
using System.IO;
using System.Reflection;

internal class Constants
{
    public static int GetInt(int index)
    {
        // An index past a table's end throws IndexOutOfRangeException. A table whose stored count
        // was zero or negative stays null, so any read from it throws NullReferenceException.
        return ResourceTables.Tables.IntValues[index];
    }

    public static long GetLong(int index)
    {
        return ResourceTables.Tables.LongValues[index];
    }

    public static float GetFloat(int index)
    {
        return ResourceTables.Tables.FloatValues[index];
    }

    public static double GetDouble(int index)
    {
        return ResourceTables.Tables.DoubleValues[index];
    }

    public static Array Deserialize(byte[] data)
    {
        // The stream that ReadPayload returns is disposed in finally, even when ReadArray throws.
        Stream stream = PayloadDecoder.ReadPayload(new MemoryStream(data));
        try
        {
            return ResourceTables.ReadArray(stream);
        }
        finally
        {
            if (stream != null)
            {
                stream.Dispose();
            }
        }
    }

    public static string GetResourceName()
    {
        char[] chars = "\u0010,\u001A\u001B,".ToCharArray();
        int position = chars.Length;
        // Walks the characters from last to first, XORing each with 105; the pre-decrement ends
        // the loop after index 0.
        while ((position = position - 1) >= 0)
        {
            chars[position] = (char)(chars[position] ^ 105);
        }

        return new string(chars);
    }

    private delegate string NameResolver();

    private sealed class ResourceTables
    {
        /// <summary>
        /// Declared above Tables because static field initializers run in textual order. Here it is
        /// set before the ResourceTables constructor calls it; with the two swapped, it would still
        /// be null there.
        /// </summary>
        private static readonly NameResolver resourceNameResolver = GetResourceName;
        public static readonly ResourceTables Tables = new ResourceTables();

        internal int[] IntValues;
        internal long[] LongValues;
        internal float[] FloatValues;
        internal double[] DoubleValues;

        private ResourceTables()
        {
            Stream stream = PayloadDecoder.ReadPayload(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNameResolver()));
            LoadTables(stream);
        }

        private void LoadTables(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);

            // The stream holds four sections in this fixed order, each a count masked with its own
            // constant followed by that many values. Values fill the array from the last index
            // down, so for an unmasked count of 3 the first value read lands at index 2 and the
            // last at index 0.
            int count = reader.ReadInt32() ^ 186929980;
            if (count > 0)
            {
                IntValues = new int[count];
                while (--count >= 0)
                {
                    IntValues[count] = reader.ReadInt32() ^ 333640182;
                }
            }

            count = reader.ReadInt32() ^ 87057076;
            if (count > 0)
            {
                LongValues = new long[count];
                while (--count >= 0)
                {
                    // The mask is a positive int that widens with zero high bits, so only the low
                    // 32 bits of each long change.
                    LongValues[count] = reader.ReadInt64() ^ 1331615493;
                }
            }

            count = reader.ReadInt32() ^ 1920329948;
            if (count > 0)
            {
                FloatValues = new float[count];
                while (--count >= 0)
                {
                    FloatValues[count] = reader.ReadSingle();
                }
            }

            count = reader.ReadInt32() ^ 593197322;
            if (count > 0)
            {
                DoubleValues = new double[count];
                while (--count >= 0)
                {
                    DoubleValues[count] = reader.ReadDouble();
                }
            }
        }

        internal static Array ReadArray(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            int length = reader.ReadInt32() ^ 1373490573;
            // The header is a masked length, a length-prefixed type name and a one-byte type code.
            // Codes 1 and 2 return byte and char arrays without using the type name.
            string typeName = reader.ReadString();
            byte typeCode = reader.ReadByte();

            if (typeCode == 1)
            {
                byte[] bytes = new byte[length];
                reader.Read(bytes, 0, length);
                return bytes;
            }

            if (typeCode == 2)
            {
                return reader.ReadChars(length);
            }

            // With throwOnError set to true, Type.GetType throws when the named type cannot be
            // found.
            Array array = Array.CreateInstance(Type.GetType(typeName, true), length);
            ReadElements(typeCode, array, length, reader);
            return array;
        }

        private static void ReadElements(byte typeCode, Array array, int length, BinaryReader reader)
        {
            for (int index = 0; index < length; index++)
            {
                object value;
                switch (typeCode)
                {
                    case 3:
                        value = reader.ReadBoolean();
                        break;
                    case 4:
                        value = reader.ReadDouble();
                        break;
                    case 5:
                        value = reader.ReadInt16();
                        break;
                    case 6:
                        value = reader.ReadInt32();
                        break;
                    case 7:
                        value = reader.ReadInt64();
                        break;
                    case 8:
                        value = reader.ReadSByte();
                        break;
                    case 9:
                        value = reader.ReadSingle();
                        break;
                    case 10:
                        value = reader.ReadUInt16();
                        break;
                    case 11:
                        value = reader.ReadUInt32();
                        break;
                    case 12:
                        value = reader.ReadUInt64();
                        break;
                    case 13:
                        value = reader.ReadDecimal();
                        break;
                    default:
                        // An unknown code throws only when length is above zero; with length 0 the
                        // loop never runs and an empty array of the named type is returned.
                        throw new InvalidOperationException();
                }

                array.SetValue(value, index);
            }
        }
    }
}
