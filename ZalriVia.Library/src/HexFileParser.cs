/*
 * Holds Intel HEX images as text records and checks their checksums. HexFile keeps the raw lines
 * of a file or of a blank image it builds. It reads and writes bytes in place by turning an
 * address into a line and a character offset, then recomputes that line's checksum, and Save
 * writes the lines back. HexLine parses one record into fields and validates it, and IntelHex
 * reads a whole file into HexLine values, rejecting anything after the EOF record. Failures
 * surface as HexFileException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Collections;

namespace ZalriVia
{
    public class HexFileException : Exception
    {
        /// <summary>
        /// Hides Exception.Message with a field that holds the same text passed to the base
        /// constructor.
        /// </summary>
        public readonly string Message;

        public HexFileException(string message)
            : base(message)
        {
            Message = message;
        }
    }

    /// <summary>
    /// Line counts for HexFile(byte lines): a module's EEPROM image is 0x40 lines of 16 bytes.
    /// </summary>
    public static class HexWidth
    {
        /// <summary>
        /// 0x40 lines of 16 bytes give 64 * 16 = 1024 bytes.
        /// </summary>
        public const byte EepromLines = 0x40;
    }

    public class HexFile
    {
        /// <summary>
        /// Each element is one record line as a string, in file order. Write, Read and the indexer
        /// assume that line i holds addresses i*16 to i*16+15.
        /// </summary>
        ArrayList hexfile;

        /// <summary>
        /// Sums the byte pairs after ':' up to the last two characters and takes the two's
        /// complement. It then overwrites the last two characters with the result. ":00000001" sums
        /// to 1, giving FF.
        /// </summary>
        private void CheckSum(ushort line)
        {
            byte checksum = 0;
            // count includes the ':' and the two checksum characters. The loop stops before the
            // checksum, so the old value is not summed.
            int count = ((string)hexfile[line]).Length;
            for (int i = 1; i < count - 2; i += 2)
                checksum += Convert.ToByte(((string)hexfile[line]).Substring(i, 2), 16);
            // Byte arithmetic wraps modulo 256, so negating the sum makes all bytes of the line
            // plus the checksum total zero.
            checksum = (byte)((~checksum) + 1);
            hexfile[line] = ((string)hexfile[line]).Remove(count - 2, 2).Insert(count - 2, checksum.ToString("X2"));
        }

        public void CheckSum()
        {
            // Recomputes every line, the EOF record included.
            for (ushort i = 0; i < hexfile.Count; i++)
                CheckSum(i);
        }

        /// <summary>
        /// Builds a blank image of 'lines' 16-byte records of FF at addresses i*16 (i = 3 gives
        /// 0030), plus an EOF record. The "xx" placeholders are filled in by CheckSum(). At most
        /// 255 records fit in a byte count.
        /// </summary>
        public HexFile(byte lines)
        {
            hexfile = new ArrayList();
            for (int i = 0; i < lines; i++)
                hexfile.Add(":100" + i.ToString("X2") + "000FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFxx");
            // The EOF record: count 0, address 0000, type 01.
            hexfile.Add(":00000001xx");
            CheckSum();
        }

        public HexFile(string filename)
        {
            hexfile = new ArrayList();
            try
            {
                // All lines are read before any is checked, so a checksum error is reported only
                // after the whole file is loaded.
                using (StreamReader reader = new StreamReader(filename))
                {
                    while (!reader.EndOfStream)
                        hexfile.Add(reader.ReadLine());
                }

                // Only each line's checksum is verified here; the record structure is not.
                for (int i = 0; i < hexfile.Count; i++)
                {
                    string line = (string)hexfile[i];

                    byte checksum = 0;
                    // Sums the same span as CheckSum(ushort): everything between ':' and the last
                    // two characters.
                    for (int j = 1; j < line.Length - 2; j += 2)
                        checksum += Convert.ToByte(line.Substring(j, 2), 16);
                    checksum = (byte)((~checksum) + 1);

                    // Compares the result with the checksum stored in the line's last two hex
                    // digits.
                    if (checksum != Convert.ToByte(line.Substring(line.Length - 2, 2), 16))
                        throw new HexFileException("Checksum error");
                }
            }
            catch (FormatException)
            {
                // Non-hex characters make Convert.ToByte throw FormatException, which is reported
                // here as a format error.
                throw new HexFileException("Error in file format");
            }
            catch (FileNotFoundException e)
            {
                // A missing file is rewrapped with the system message. Other IO errors propagate
                // unchanged.
                throw new HexFileException(e.Message);
            }
        }

        public void Save(string filename)
        {
            // Overwrites the file with the lines as held. Their checksums are current only if
            // every edit went through Write, the indexer or CheckSum.
            using (StreamWriter writer = new StreamWriter(filename))
            {
                for (int i = 0; i < hexfile.Count; i++)
                    writer.WriteLine((string)hexfile[i]);
            }
        }

        public void Write(ZalriViaEepromAddress address, Object data)
        {
            // Assumes 16 data bytes per line, in address order, with data starting at character 9.
            // Address 0x23 maps to line 2, position 9 + 3*2 = 15. Multi-byte values are written as
            // big-endian hex and must not cross a line end.
            int position = ((ushort)address) % 16 * 2 + 9;
            int line = ((ushort)address) >> 4;

            // Only byte, ushort, uint and ulong are written. Any other type, such as int, leaves
            // the line unchanged, though its checksum is still recomputed.
            if (data is byte)
                hexfile[line] = ((string)hexfile[line]).Remove(position, 2).Insert(position, ((byte)data).ToString("X2"));
            if (data is ushort)
                hexfile[line] = ((string)hexfile[line]).Remove(position, 4).Insert(position, ((ushort)data).ToString("X4"));
            if (data is uint)
                hexfile[line] = ((string)hexfile[line]).Remove(position, 8).Insert(position, ((uint)data).ToString("X8"));
            if (data is ulong)
                hexfile[line] = ((string)hexfile[line]).Remove(position, 16).Insert(position, ((ulong)data).ToString("X16"));

            // Only the edited line's checksum changes.
            CheckSum((ushort)line);
        }

        /// <summary>
        /// Mirrors Write: size picks both the width and the boxed result type, so callers must cast
        /// to byte, ushort, uint or ulong to match.
        /// </summary>
        public Object Read(ZalriViaEepromAddress address, byte size)
        {
            int position = ((ushort)address) % 16 * 2 + 9;
            int line = ((ushort)address) >> 4;

            // Any size other than 1, 2, 4 or 8 returns a boxed int 0.
            string data = ((string)hexfile[line]).Substring(position, size * 2);

            switch (size)
            {
                case 1:
                    return Convert.ToByte(data, 16);
                case 2:
                    return Convert.ToUInt16(data, 16);
                case 4:
                    return Convert.ToUInt32(data, 16);
                case 8:
                    return Convert.ToUInt64(data, 16);
            }

            return 0;
        }

        public byte this[ushort address]
        {
            get
            {
                int position = address % 16 * 2 + 9;
                int line = address >> 4;

                return Convert.ToByte(((string)hexfile[line]).Substring(position, 2), 16);
            }
            set
            {
                int position = address % 16 * 2 + 9;
                int line = address >> 4;

                hexfile[line] = ((string)hexfile[line]).Remove(position, 2).Insert(position, value.ToString("X2"));
                // Keeps the edited line's checksum valid after the byte changes.
                CheckSum((ushort)line);
            }
        }
    }

    /// <summary>
    /// A parsed view of one Intel HEX record. The constructor throws HexFileException when any
    /// check fails.
    /// </summary>
    public struct HexLine
    {
        char _StartCode;    // 1
        byte _ByteCount;    // 3
        ushort _Address;    // 7
        RecordTypes _RecordType;    // 9
        byte[] _Data;
        byte _CheckSum;    // -1

        /// <summary>
        /// Record layout is ':', a byte count, a 4-digit address, the type, the data and the
        /// checksum. The length is 11 + 2 * count.
        /// </summary>
        public HexLine(string line)
        {
            _StartCode = line[0];
            _ByteCount = Convert.ToByte(line.Substring(1, 2), 16);
            _Address = Convert.ToUInt16(line.Substring(3, 4), 16);
            _RecordType = (RecordTypes)Convert.ToByte(line.Substring(7, 2), 16);
            _Data = new byte[_ByteCount];
            for (int i = 0; i < _ByteCount; i++)
                _Data[i] = Convert.ToByte(line.Substring(9 + i * 2, 2), 16);
            // The checksum position follows from the byte count: 2 data bytes put it at 9 + 2 * 2
            // = 13.
            _CheckSum = Convert.ToByte(line.Substring(9 + _ByteCount * 2, 2), 16);

            if (_StartCode != ':')
                throw new HexFileException("Line missing StartCode");

            // A 16-byte data record, count 0x10, must be 11 + 32 = 43 characters long.
            if (_ByteCount * 2 + 11 != line.Length)
                throw new HexFileException("Wrong line length");

            // Data and EOF records accept any address and count. The four address-record types
            // need address 0 and a payload of 2 or 4 bytes.
            switch (_RecordType)
            {
                case RecordTypes.Data:
                    break;
                case RecordTypes.EndOfFile:
                    break;
                case RecordTypes.ExtendedSegmentAddress:
                    if (_Address != 0 || _ByteCount != 2)
                        throw new HexFileException("Wrong extended segment address format");
                    break;
                case RecordTypes.StartSegmentAddress:
                    if (_Address != 0 || _ByteCount != 4)
                        throw new HexFileException("Wrong start segment address format");
                    break;
                case RecordTypes.ExtendedLinearAddress:
                    if (_Address != 0 || ByteCount != 2)
                        throw new HexFileException("Wrong extended linear address format");
                    break;
                case RecordTypes.StartLinearAddress:
                    if (_Address != 0 || ByteCount != 4)
                        throw new HexFileException("Wrong start linear address format");
                    break;
                default:
                    throw new HexFileException("Unknown record type");
            }

            // Same rule as HexFile: the two's complement of the sum of every byte between ':' and
            // the checksum.
            byte checksum = 0;
            for (int i = 1; i < line.Length - 2; i += 2)
                checksum += Convert.ToByte(line.Substring(i, 2), 16);
            checksum = (byte)((~checksum) + 1);

            if (checksum != _CheckSum)
                throw new HexFileException("Checksum error");
        }

        public char StartCode { get { return _StartCode; } }
        public byte ByteCount { get { return _ByteCount; } }
        public ushort Address { get { return _Address; } }
        public RecordTypes RecordType { get { return _RecordType; } }
        public byte[] Data { get { return _Data; } }
        public byte CheckSum { get { return _CheckSum; } }
    }

    public class IntelHex
    {
        ArrayList hexfile;

        /// <summary>
        /// Each line is fully checked by HexLine. Any line after the EOF record is rejected.
        /// </summary>
        public IntelHex(string filename)
        {
            hexfile = new ArrayList();
            try
            {
                using (StreamReader reader = new StreamReader(filename))
                {
                    bool endOfFile = false;
                    while (!reader.EndOfStream)
                    {
                        // The test runs at the top of the next pass. An EOF record on the last
                        // line is accepted, but any line after it throws, even an empty one.
                        if (endOfFile)
                            throw new HexFileException("File continues after EOF line");
                        string line = reader.ReadLine();
                        HexLine hexLine = new HexLine(line);
                        if (hexLine.RecordType == RecordTypes.EndOfFile)
                            endOfFile = true;
                        // The EOF record itself is stored as the final entry.
                        hexfile.Add(hexLine);
                    }
                }
            }
            catch (FileNotFoundException e)
            {
                throw new HexFileException(e.Message);
            }
        }

        public HexLine this[ushort line]
        {
            // Unboxes a copy of the stored struct.
            get { return (HexLine)hexfile[line]; }
        }

        /// <summary>
        /// The count is cast to ushort, matching the indexer's ushort parameter.
        /// </summary>
        public ushort Lines { get { return (ushort)hexfile.Count; } }
    }

    /// <summary>
    /// Pairs a start address with its code bytes. The array is kept by reference, not copied.
    /// </summary>
    struct FirmwarePage
    {
        ushort _Address;
        byte[] _Code;

        internal FirmwarePage(ushort address, byte[] code)
        {
            _Address = address;
            _Code = code;
        }

        internal ushort Address { get { return _Address; } }
        internal byte[] Code { get { return _Code; } }
    }
}
