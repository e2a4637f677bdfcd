using System;
using System.Collections.Generic;

namespace ZalriVia
{
    public class Firmware
    {
        private System.Collections.ArrayList firmware = new System.Collections.ArrayList();
        /// <summary>
        /// Splits an Intel HEX image into 128-byte pages. The first pass rejects record types this
        /// class cannot place. The second pass packs consecutive Data records into pages, padding
        /// gaps with zero bytes.
        /// </summary>
        public Firmware(IntelHex hexfile)
        {
            uint currentSegmentAddress = 0; // Segment Address register, page 5 of the Intel HEX specification
            UInt16 lineNumber = 0; // Only for error handling
            HexLine hexLine;
            // 1st pass: PASS hex file read
            for (; lineNumber < hexfile.Lines; lineNumber++)
            {
                hexLine = hexfile[lineNumber];
                switch (hexLine.RecordType)
                {
                    case RecordTypes.Data:
                        // Data is only accepted while no start segment address has been seen, so
                        // every address here is a plain 16-bit offset.
                        if (currentSegmentAddress != 0) throw new HexFileException("Not implemented");
                        break;
                    case RecordTypes.EndOfFile:
                        // Setting the counter to Lines ends the loop, so records after End Of File
                        // are never checked.
                        lineNumber = hexfile.Lines;
                        break;
                    case RecordTypes.ExtendedSegmentAddress: // Register: A
                        // Only a zero extended segment base is allowed. For example, data bytes 00
                        // 10 give 0x0010, which is rejected.
                        if (((hexLine.Data[0] << 8) + hexLine.Data[1]) > 0) throw new HexFileException("Not implemented");
                        break;
                    case RecordTypes.StartSegmentAddress: // Registers: CS and IP
                        // The four data bytes are packed big-endian as CS:IP. Bytes 12 34 56 78
                        // give 0x12345678.
                        currentSegmentAddress =
                            ((uint)hexLine.Data[0] << 24) +
                            ((uint)hexLine.Data[1] << 16) +
                            ((uint)hexLine.Data[2] << 8) +
                            hexLine.Data[3];
                        break;
                    case RecordTypes.ExtendedLinearAddress:
                        throw new HexFileException("Not implemented");
                    case RecordTypes.StartLinearAddress:
                        throw new HexFileException("Not implemented");
                }
            }
            // 2nd pass: Group in pages
            byte PAGE_SIZE = 128;
            UInt16 highAddressLimit = PAGE_SIZE;
            UInt16 lineCounter = 0; // Lines
            for (lineCounter = 0; lineCounter < hexfile.Lines; )
            {
                // A page starts at the address of its first Data record, not at a 128-byte
                // boundary. Data at 0x0050 starts a page covering 0x0050 to 0x00CF.
                UInt16 pageStartAddress = 0; // We will also use this for error blocking
                System.Collections.ArrayList pageData = new System.Collections.ArrayList();
                do
                {
                    // pass through the leading EOF's
                    hexLine = hexfile[lineCounter++];
                    if (hexLine.RecordType == RecordTypes.Data) // Accept only Data records
                    {
                        // Prepare a new page if needed
                        if (pageData.Count == 0)
                        {
                            pageStartAddress = hexLine.Address;
                            // The UInt16 cast wraps near the top of the address space. A page
                            // starting at 0xFFC0 gets a limit of 0x0040.
                            highAddressLimit = (UInt16)(pageStartAddress + PAGE_SIZE);
                        } // pageData.Count == 0
                        // A record that crosses the page end is rejected, not split across two
                        // pages.
                        if (highAddressLimit < hexLine.Address + hexLine.ByteCount) throw new HexFileException(lineCounter.ToString() + ": Overlapping pages");
                        // A positive gap between the bytes collected so far and the record address
                        // is filled with zeros. A negative gap means the records are out of order
                        // or overlap.
                        int offset = hexLine.Address - (pageStartAddress + pageData.Count);
                        if (offset > 0) // Pad if needed
                            pageData.AddRange(new byte[offset]);
                        if (offset < 0) throw new HexFileException("Overlapping pages");
                        pageData.AddRange(hexLine.Data);
                    } // Data record
                    // Stops before peeking past the last line, which would index out of range.
                    if (lineCounter == hexfile.Lines) 
                        break;
                    // Peek at the record after the Data record to see if we need to cut and close page
                    hexLine = hexfile[lineCounter];
                } while (hexLine.Address + hexLine.ByteCount <= pageStartAddress + PAGE_SIZE); // Do while next Address line is smaller or equal than the highAddressLimit
                // We should now have pageData and pageStartAddress to store as a page in firmware (array)
                if (pageData.Count == 0) continue; // Records without data make no page
                // Do the last padding, a page is always PAGE_SIZE in length
                pageData.AddRange(new byte[PAGE_SIZE - pageData.Count]);
                firmware.Add(new FirmwarePage(pageStartAddress, (byte[])pageData.ToArray(typeof(byte))));
                // End of 2nd pass
            } // Outer for (lineCounter)
        } // firmware ctor
        /// Enables array long notation to return individual pages (non standard in C#).
        internal FirmwarePage this[UInt16 pageNumber]
        {
            // Indexes pages in the order they were built, not by flash address.
            get { return (FirmwarePage)firmware[pageNumber]; }
        }
        /// Returns the total number of pages that this firmware object consists of.
        public UInt16 Count
        {
            get { return (UInt16)firmware.Count; }
        }
        /// Deletes pages that reside above the bootloader.
        public void Trim(UInt16 bootloaderAddress)
        {
            // Remove the bootloader area in order to avoid writing to it, important if you need to 
            // restore a working bootloader afterwards. We assume that the bootloader is above the firmware. 
            for (int p = firmware.Count - 1; p >= 0; p--)
                if (((FirmwarePage)firmware[p]).Address >= bootloaderAddress) // >= because the last page will most certainly start below it but end up after it
                    firmware.RemoveAt(p);
        }
    }
}
