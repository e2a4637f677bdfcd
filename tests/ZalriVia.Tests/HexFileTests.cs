/*
 * Covers three hex-file readers. HexFile handles fixed-size EEPROM images, IntelHex and HexLine
 * parse Intel HEX record by record, and Firmware groups IntelHex data records into 128-byte pages.
 * Test files are written with Files.Temp and Files.Record. Each failure is expected as a
 * HexFileException, whose message is either compared exactly or searched for the file name.
 */
using System;
using System.IO;
using Xunit;

namespace ZalriVia.Tests
{
    public class HexFileTests
    {
        [Fact]
        public void BlankImageIsWrittenWithChecksumsAndReadBack()
        {
            // A new image is blank: its bytes, up to 0x3FF, read 0xFF.
            HexFile image = new HexFile(HexWidth.EepromLines);
            Assert.Equal(0xFF, image[0x3FF]);

            image.Write(ZalriViaEepromAddress.SyncWord, (ushort)0xA70F);
            image[0x21] = 0x1A;
            image.Write(ZalriViaEepromAddress.ThisAddress, 0x8000000012340404UL);
            string path = Files.Temp();
            image.Save(path);

            string[] lines = File.ReadAllLines(path);
            // 0x40 data lines of 16 bytes cover 0x400 bytes, and the end-of-file record makes 0x41
            // lines.
            Assert.Equal(0x41, lines.Length);
            Assert.Equal(":10002000FF1AA70FFFFFFFFFFFFFFFFFFFFFFFFF0D", lines[2]);
            Assert.Equal(":00000001FF", lines[0x40]);

            HexFile loaded = new HexFile(path);
            Assert.Equal((ushort)0xA70F, loaded.Read(ZalriViaEepromAddress.SyncWord, 2));
            Assert.Equal(0x8000000012340404UL, loaded.Read(ZalriViaEepromAddress.ThisAddress, 8));
            Assert.Equal(0x1A, loaded[0x21]);
            // IntelHex, with its record-by-record checks, also accepts the saved file.
            Assert.Equal(0x41, new IntelHex(path).Lines); // a saved image is valid Intel HEX
        }

        [Theory]
        [InlineData(":10002000FF1AA70FFFFFFFFFFFFFFFFFFFFFFFFF0E", "Checksum error")]
        [InlineData(":1000200GFF1AA70FFFFFFFFFFFFFFFFFFFFFFFFF0D", "Error in file format")]
        public void LoadingABadImageFails(string line, string message)
        {
            Exception error = Assert.Throws<HexFileException>(() => new HexFile(Files.Temp(line, ":00000001FF")));
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void MissingFilesAreHexFileErrors()
        {
            string path = Path.Combine(Path.GetTempPath(), "no-such-image.hex");
            // Both readers turn the missing-file error into a HexFileException that keeps the file
            // name in its message.
            Assert.Contains("no-such-image.hex", Assert.Throws<HexFileException>(() => new HexFile(path)).Message);
            Assert.Contains("no-such-image.hex", Assert.Throws<HexFileException>(() => new IntelHex(path)).Message);
        }

        [Fact]
        public void IntelHexReadsEachRecord()
        {
            // Checksum of the first record: 04+00+10+00+01+02+03+04 = 0x1E, and 0x100 - 0x1E =
            // 0xE2.
            IntelHex hex = new IntelHex(Files.Temp(":0400100001020304E2", ":020000020000FC", ":00000001FF"));
            Assert.Equal(3, hex.Lines);
            HexLine data = hex[0];
            Assert.Equal(RecordTypes.Data, data.RecordType);
            Assert.Equal(0x0010, data.Address);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, data.Data);
            Assert.Equal(0xE2, data.CheckSum);
            // A zero extended segment address record is parsed as a line of its own.
            Assert.Equal(RecordTypes.ExtendedSegmentAddress, hex[1].RecordType);
            Assert.Equal(RecordTypes.EndOfFile, hex[2].RecordType);
        }

        [Theory]
        [InlineData(";00000001FF", "Line missing StartCode")]
        [InlineData(":00000001FF00", "Wrong line length")]
        [InlineData(":020010020000EC", "Wrong extended segment address format")]
        [InlineData(":020000030000FB", "Wrong start segment address format")]
        [InlineData(":0100000400FB", "Wrong extended linear address format")]
        [InlineData(":020000050000F9", "Wrong start linear address format")]
        [InlineData(":00000006FA", "Unknown record type")]
        [InlineData(":00000001FE", "Checksum error")]
        public void HexLineRejectsBadRecords(string line, string message)
        {
            Assert.Equal(message, Assert.Throws<HexFileException>(() => new HexLine(line)).Message);
        }

        [Fact]
        public void IntelHexRejectsLinesAfterEndOfFile()
        {
            // Each EOF record is valid by itself; it is IntelHex that rejects a second one.
            Assert.Equal("File continues after EOF line", Assert.Throws<HexFileException>(() => new IntelHex(Files.Temp(":00000001FF", ":00000001FF"))).Message);
        }
    }

    public class FirmwareTests
    {
        [Fact]
        public void DataIsGroupedInPaddedPagesAndTrimmedAtTheBootloader()
        {
            // The records at 0x0000 and 0x0030 share the page at 0x0000, while 0x0100 and 0x7000
            // each start a page of their own: three pages in all.
            Firmware firmware = new Firmware(new IntelHex(Files.Temp(
                Files.Record(0x0000, 0x11), Files.Record(0x0030, 0x22), Files.Record(0x0100, 0x33), Files.Record(0x7000, 0x44), ":00000001FF")));
            Assert.Equal(3, firmware.Count);
            byte[] first = firmware[0].Code;
            // The first page is 128 bytes long, though its records fill only part of it.
            Assert.Equal(128, first.Length);
            Assert.Equal(0x11, first[0x0F]);
            Assert.Equal(0x00, first[0x10]); // the gap is padded with zeros
            Assert.Equal(0x22, first[0x30]);
            Assert.Equal(0x00, first[0x7F]);
            Assert.Equal(0x0100, firmware[1].Address);

            // Trim drops the page at 0x7000, the limit given, and keeps the two pages below it.
            firmware.Trim(0x7000);
            Assert.Equal(2, firmware.Count);

            firmware = new Firmware(new IntelHex(Files.Temp(Files.Record(0x7000, 0x44), Files.Record(0x7080, 0x55), ":00000001FF")));
            // Both pages, at 0x7000 and 0x7080, lie at or above the limit, so none remain.
            firmware.Trim(0x7000);
            Assert.Equal(0, firmware.Count);
        }

        [Fact]
        public void RecordsWithoutDataMakeNoPage()
        {
            // The zero extended segment record is accepted but adds no page; only the data at
            // 0x0080 does.
            Firmware firmware = new Firmware(new IntelHex(Files.Temp(":020000020000FC", Files.Record(0x0080, 0x11), ":00000001FF")));
            Assert.Equal(1, firmware.Count);
            Assert.Equal(0x0080, firmware[0].Address);
        }

        [Fact]
        public void OverlappingRecordsAreRejected()
        {
            // The second record starts at 0x0008, inside the first record's bytes.
            Assert.Equal("Overlapping pages", Assert.Throws<HexFileException>(() => new Firmware(new IntelHex(Files.Temp(
                Files.Record(0x0010, 0x11), Files.Record(0x0008, 0x22), ":00000001FF")))).Message);
            // A single record with 0x90 as its third argument is rejected too, with 1: at the
            // start of the message.
            Assert.Equal("1: Overlapping pages", Assert.Throws<HexFileException>(() => new Firmware(new IntelHex(Files.Temp(
                Files.Record(0x0000, 0x11, 0x90), ":00000001FF")))).Message);
        }

        [Theory]
        [InlineData(":020000021000EC")]
        [InlineData(":020000040000FA")]
        [InlineData(":0400000500000000F7")]
        public void UnsupportedAddressRecordsAreRejected(string record)
        {
            // A non-zero extended segment address, an extended linear address and a start linear
            // address each stop Firmware with this message.
            Assert.Equal("Not implemented", Assert.Throws<HexFileException>(() => new Firmware(new IntelHex(Files.Temp(record, ":00000001FF")))).Message);
        }
    }
}
