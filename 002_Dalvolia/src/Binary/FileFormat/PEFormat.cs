/*
 * Parses a PE executable or DLL held as a byte list into header objects, a memory-style image of
 * its sections, and a table of named exports. Parse runs the steps in a fixed order, and each step
 * needs the state the one before it left behind. First it checks the DOS stub and follows its
 * pointer to the NT headers. ReadHeaders then fills OptionalHeader and the data directory entries
 * and leaves the offset at the section table. ReadSections builds SectionHeaders, UnpackSections
 * copies the headers and each section into unpackedImage, and ParseExports reads RVAs directly out
 * of that unpacked list. ParseSmall stops after the headers, so members that need sections, the
 * unpacked image or exports stay unset after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalvolia.Utils;

namespace Dalvolia.Binary.FileFormat
{
    /// <summary>
    /// Class to parse a PE (Portable Executable) format file.
    /// These are used for .exe and .dll files
    /// 
    /// Ref:  
    /// http://msdn.microsoft.com/en-us/magazine/cc301805.aspx
    /// http://msdn.microsoft.com/en-us/library/windows/desktop/ms680339(v=vs.85).aspx
    /// http://www.microsoft.com/whdc/system/platform/firmware/PECOFFdwn.mspx
    /// http://msdn.microsoft.com/en-us/magazine/ms809762.aspx
    /// http://en.wikibooks.org
    /// </summary>
    public class PEFormat : Messager
    {
        /// <summary>
        /// The first two bytes of the file must equal this value; both parse entry points reject
        /// the image before reading anything else.
        /// </summary>
        private const ushort DOSSignature = 0x5A4D;
        const uint PESignature = 0x00004550;
        const ushort MACHINE_I386 = 0x014c;
        const ushort MACHINE_IA64 = 0x0200;
        const ushort IMAGE_FILE_MACHINE_AMD64 = 0x8664;
        const ushort IMAGE_NT_OPTIONAL_HDR32_MAGIC = 0x10b;
        const ushort IMAGE_NT_OPTIONAL_HDR64_MAGIC = 0x20b;

        const ushort IMAGE_SUBSYSTEM_NATIVE = 1;
        const ushort IMAGE_SUBSYSTEM_WINDOWS_GUI = 2;
        const ushort IMAGE_SUBSYSTEM_WINDOWS_CUI = 3;

        /// <summary>
        /// Bits of the COFF file header Characteristics word; ReadHeaders only tests the DLL and
        /// executable-image bits, and needs at least one of them set to accept the file.
        /// </summary>
        [Flags]
        private enum ImageCharacteristics
        {
            IMAGE_FILE_RELOCS_STRIPPED = 0x0001,
            IMAGE_FILE_EXECUTABLE_IMAGE = 0x0002,
            IMAGE_FILE_LINE_NUMS_STRIPPED = 0x0004,
            IMAGE_FILE_LOCAL_SYMS_STRIPPED = 0x0008,
            IMAGE_FILE_AGGRESIVE_WS_TRIM = 0x0010,
            IMAGE_FILE_LARGE_ADDRESS_AWARE = 0x0020,
            IMAGE_FILE_BYTES_REVERSED_LO = 0x0080,
            IMAGE_FILE_32BIT_MACHINE = 0x0100,
            IMAGE_FILE_DEBUG_STRIPPED = 0x0200,
            IMAGE_FILE_REMOVABLE_RUN_FROM_SWAP = 0x0400,
            IMAGE_FILE_NET_RUN_FROM_SWAP = 0x0800,
            IMAGE_FILE_SYSTEM = 0x1000,
            IMAGE_FILE_DLL            = 0x2000,
            IMAGE_FILE_UP_SYSTEM_ONLY = 0x4000,
            IMAGE_FILE_BYTES_REVERSED_HI = 0x8000
        }

        /// <summary>
        /// Section characteristics flags
        /// </summary>
        [Flags]
        public enum SectionCharacteristics : uint //  DWORD Characteristics;
        {
            /// <summary>
            /// The low bits are single flags, but IMAGE_SCN_ALIGN_* values are a 4-bit code in bits
            /// 20 to 23 and must be compared after masking with IMAGE_SCN_ALIGN_MASK, not tested
            /// with a plain AND.
            /// </summary>
            IMAGE_SCN_TYPE_NO_PAD = 0x00000008,  // Reserved.

            IMAGE_SCN_CNT_CODE = 0x00000020,  // Section contains code.
            IMAGE_SCN_CNT_INITIALIZED_DATA = 0x00000040,  // Section contains initialized data.
            IMAGE_SCN_CNT_UNINITIALIZED_DATA = 0x00000080,  // Section contains uninitialized data.
            IMAGE_SCN_LNK_OTHER = 0x00000100,  // Reserved.
            IMAGE_SCN_LNK_INFO = 0x00000200,  // Section contains comments or some other type of information.
            IMAGE_SCN_LNK_REMOVE = 0x00000800,  // Section contents will not become part of image.
            IMAGE_SCN_LNK_COMDAT = 0x00001000,  // Section contents comdat.
            IMAGE_SCN_NO_DEFER_SPEC_EXC = 0x00004000,  // Reset speculative exceptions handling bits in the TLB entries for this section.
            /// <summary>
            /// IMAGE_SCN_GPREL and IMAGE_SCN_MEM_FARDATA share one bit, as do MEM_PURGEABLE and
            /// MEM_16BIT, so either name of a pair matches the same set bit.
            /// </summary>
            IMAGE_SCN_GPREL = 0x00008000,  // Section content can be accessed relative to GP
            IMAGE_SCN_MEM_FARDATA = 0x00008000,
            IMAGE_SCN_MEM_PURGEABLE = 0x00020000,
            IMAGE_SCN_MEM_16BIT = 0x00020000,
            IMAGE_SCN_MEM_LOCKED = 0x00040000,
            IMAGE_SCN_MEM_PRELOAD = 0x00080000,
            /// <summary>
            /// Codes 1 through 14 in the alignment nibble; each step doubles the byte alignment, so
            /// 0x00500000 means 16 bytes.
            /// </summary>
            IMAGE_SCN_ALIGN_1BYTES = 0x00100000,
            IMAGE_SCN_ALIGN_2BYTES = 0x00200000,
            IMAGE_SCN_ALIGN_4BYTES = 0x00300000,
            IMAGE_SCN_ALIGN_8BYTES = 0x00400000,
            IMAGE_SCN_ALIGN_16BYTES = 0x00500000,  // Default alignment if no others are specified.
            IMAGE_SCN_ALIGN_32BYTES = 0x00600000,
            IMAGE_SCN_ALIGN_64BYTES = 0x00700000,
            IMAGE_SCN_ALIGN_128BYTES = 0x00800000,
            IMAGE_SCN_ALIGN_256BYTES = 0x00900000,
            IMAGE_SCN_ALIGN_512BYTES = 0x00A00000,
            IMAGE_SCN_ALIGN_1024BYTES = 0x00B00000,
            IMAGE_SCN_ALIGN_2048BYTES = 0x00C00000,
            IMAGE_SCN_ALIGN_4096BYTES = 0x00D00000,
            IMAGE_SCN_ALIGN_8192BYTES = 0x00E00000,
            IMAGE_SCN_ALIGN_MASK = 0x00F00000,
            IMAGE_SCN_LNK_NRELOC_OVFL = 0x01000000,  // Section contains extended relocations.
            IMAGE_SCN_MEM_DISCARDABLE = 0x02000000,  // Section can be discarded.
            IMAGE_SCN_MEM_NOT_CACHED = 0x04000000,  // Section is not cachable.
            IMAGE_SCN_MEM_NOT_PAGED = 0x08000000,  // Section is not pageable.
            IMAGE_SCN_MEM_SHARED = 0x10000000,  // Section is shareable.
            IMAGE_SCN_MEM_EXECUTE = 0x20000000,  // Section is executable.
            IMAGE_SCN_MEM_READ = 0x40000000,  // Section is readable.
            IMAGE_SCN_MEM_WRITE = 0x80000000,  // Section is writeable.
        }

        /// <summary>
        /// Filled only by ReadSections during Parse, in file order; it stays null after ParseSmall
        /// alone.
        /// </summary>
        public List<ImageSectionHeader> SectionHeaders { get; private set; }

        // set during the Parse() call
        private List<byte> fileImage;

        /// <summary>
        /// The loaded code - code should be scanned starting at RVA EntryPointRVA for maximal discovery
        /// </summary>
        private List<byte> unpackedImage;

        /// <summary>
        /// File offset of the first section header, recorded by Parse right after ReadHeaders
        /// returns.
        /// </summary>
        private long SectionFileOffset;
        /// <summary>
        /// Replaced with a new instance each time ReadHeaders reaches the optional header; it is
        /// null until then, so EntryPointRVA and UnpackSections depend on a successful header read.
        /// </summary>
        public OptionalHeaderXX OptionalHeader;

        /// <summary>
        /// Header information about the exports of the executable
        /// </summary>
        public class ImageExportDirectory
        {
            /// <summary>
            /// All fields are read in on-disk order from the export directory in unpackedImage; the
            /// three Address* values are RVAs used as indexes into that same list.
            /// </summary>
            public UInt32 Characteristics { get; set; }
            public UInt32 TimeStamp { get; set; }
            public UInt16 MajorVersion { get; set; }
            public UInt16 MinorVersion { get; set; }
            public UInt32 NameRVA { get; set; }
            public string Name { get; set; }
            public UInt32 Base { get; set; }
            public UInt32 NumberOfFunctions { get; set; }
            public UInt32 NumberOfNames { get; set; }
            public UInt32 AddressOfFunctions { get; set; }
            public UInt32 AddressOfNames { get; set; }
            public UInt32 AddressOfNameOrdinals { get; set; }
        }

        /// <summary>
        /// The exports
        /// </summary>
        public class ExportEntry
        {
            /// <summary>
            /// AddressRVA is read from the function table, and Ordinal already includes the
            /// directory's Base.
            /// </summary>
            public UInt32 AddressRVA { get; set; }
            public string Name { get; set; }
            public UInt32 Ordinal { get; set; }
        }

        public class ImageImportDescriptor
        {
            public UInt32 Characteristics { get; set; } // when 0, indicates end of list
            public UInt32 OriginalFirstThunk { get; set; }
            public UInt32 TimeStamp { get; set; }
            public UInt32 ForwarderChain { get; set; }
            public UInt32 Name { get; set; }
            public UInt32 FirstThunk { get; set; }
        }

        /// <summary>
        /// Section header of the image
        /// </summary>
        public class ImageSectionHeader
        {
            public string Name { get; private set; }
            public UInt32 VirtualSize { get; private set; }
            public UInt32 VirtualAddress { get; private set; }
            public UInt32 SizeOfRawData { get; private set; }
            public UInt32 PointerToRawData { get; private set; }
            public UInt32 PointerToRelocations { get; private set; }
            public UInt32 PointerToLineNumbers { get; private set; }
            public UInt16 NumberOfRelocations { get; private set; }
            public UInt16 NumberOfLineNumbers { get; private set; }
            public SectionCharacteristics Characteristics { get; private set; }

            /// <summary>
            /// Reads one 40-byte section table entry (8 name bytes, six DWORDs, two WORDs, one
            /// DWORD) and moves offset past it, so calling it repeatedly walks the table.
            /// </summary>
            public void Parse(List<byte> image, ref int offset)
            {
                Name = BitUtils.ReadASCII(image, ref offset, 8);
                VirtualSize = BitUtils.Read4(image, ref offset);
                VirtualAddress = BitUtils.Read4(image, ref offset);
                SizeOfRawData = BitUtils.Read4(image, ref offset);
                PointerToRawData = BitUtils.Read4(image, ref offset);
                PointerToRelocations = BitUtils.Read4(image, ref offset);
                PointerToLineNumbers = BitUtils.Read4(image, ref offset);
                NumberOfRelocations = BitUtils.Read2(image, ref offset);
                NumberOfLineNumbers = BitUtils.Read2(image, ref offset);
                Characteristics = (SectionCharacteristics) BitUtils.Read4(image, ref offset);
            }
        }


        /// <summary>
        /// Set from the optional header magic; it stays Unknown until ReadHeaders sees a recognized
        /// magic, and it decides whether ImageBase and the stack and heap sizes are read as 4 or 8
        /// bytes.
        /// </summary>
        public enum BitDepths
        {
            Unknown,
            Depth32,    // 32 bit
            Depth64     // 64 bit
        }

        public BitDepths BitDepth { get; private set; }

        /// <summary>
        /// Throws NullReferenceException if read before the headers were parsed, because
        /// OptionalHeader is still null.
        /// </summary>
        public uint EntryPointRVA { get { return OptionalHeader.AddressOfEntryPoint; } }


        #region Parsing

        /// <summary>
        /// parse in image data
        /// </summary>
        public bool ParseSmall(List<byte> image)
        {
            // Runs only the DOS check and ReadHeaders, so BitDepth, OptionalHeader and the data
            // directories are set, but SectionHeaders, unpackedImage and Exports are not.
            fileImage = image;

            // various scars
            int offset = 0;
            // Any reject path returns false after reporting through OnError; the fields set so far
            // are left as they are.
            ushort signature = BitUtils.Read2(image, ref offset);
            if (signature != DOSSignature) {
                OnError("File signature 0x{0:X4}, not 0x{1:X4}='MZ'", signature, DOSSignature);
                return false;
            }

            // Offset 60 (0x3C) of the DOS header holds the file offset of the NT headers.
            offset = 60;
            UInt64 ntHeadersOffset = BitUtils.Read4(image, ref offset);
            // Requires at least four bytes after the NT headers offset so the PE signature read
            // cannot start past the end of the list.
            if (ntHeadersOffset > (ulong) image.Count - 4) {
                OnError("NTStart not valid");
                return false;
            }
            OnInfo("IMAGE_NT_HEADERS start 0x{0:X8}", ntHeadersOffset);

            offset = (int)ntHeadersOffset;
            ushort nSections;
            if (!ReadHeaders(ref offset, out nSections)) {
                return false;
            }
            OnInfo("Number of sections {0}", nSections);
            return true;
        }

        /// <summary>
        /// parse in image data
        /// </summary>
        public bool Parse(List<byte> image)
        {
            // Keeps a reference to the caller's list rather than copying it; ReadHeaders,
            // ReadSections and UnpackSections all read through fileImage.
            fileImage = image;

            // various scars
            int offset = 0;
            ushort signature = BitUtils.Read2(image, ref offset);
            if (signature != DOSSignature) {
                OnError("File signature 0x{0:X4}, not 0x{1:X4}='MZ'", signature, DOSSignature);
                return false;
            }
            
            // Same DOS-header lookup as ParseSmall: the NT headers start at the DWORD stored at
            // offset 60.
            offset = 60;
            UInt64 ntHeadersOffset = BitUtils.Read4(image, ref offset);
            if (ntHeadersOffset > (ulong) image.Count - 4) {
                OnError("NTStart not valid");
                return false;
            }
            OnInfo("IMAGE_NT_HEADERS start 0x{0:X8}", ntHeadersOffset);

            offset = (int) ntHeadersOffset;
            ushort nSections;
            if (!ReadHeaders(ref offset, out nSections))
            {
                return false;
            }
            OnInfo("Number of sections {0}", nSections);

            // ReadHeaders returns with offset just past the last data directory, which is where
            // the section table begins, because only 224- and 240-byte optional headers are
            // accepted.
            SectionFileOffset = offset;
            

            // Each step below needs the state the previous one set: unpacking reads SectionHeaders
            // and OptionalHeader, and exports are read from unpackedImage, so the order cannot
            // change.
            if (! ReadSections(ref offset, nSections)) {
                return false;
            }

            if (! UnpackSections()) {
                return false;
            }

            if (! ParseExports()) {
                return false;
            }
            if (! ParseImports(image)) {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Adds SizeOfRawData for every section whose flags include IMAGE_SCN_CNT_CODE; for
        /// example, two code sections of 0x200 and 0x1000 bytes give 0x1200. It needs
        /// SectionHeaders, so it only works after Parse.
        /// </summary>
        public ulong CodeSegmentSizeTotal()
        {
            ulong total = 0;
            SectionCharacteristics test = SectionCharacteristics.IMAGE_SCN_CNT_CODE;
            foreach (var s in SectionHeaders) {
                if ((s.Characteristics & test) == test)
                    total += s.SizeOfRawData;
            }
            return total;
        }

        /// <summary>
        /// unpack sections into loaded data
        /// </summary>
        /// <returns>true on success</returns>
        bool UnpackSections()
        {
            // A zero alignment is rejected here because the rounding arithmetic below divides by
            // it and the padding loop takes a modulus by it.
            uint alignment = OptionalHeader.SectionAlignment;
            if (alignment == 0) {
                OnError("Section alignment is zero");
                return false;
            }

            // load image into unpacked
            Func<uint, uint, uint, bool> copy = (start, end, virtualSize) => {
                // end is computed as PointerToRawData + SizeOfRawData in uint arithmetic, so a sum
                // that wraps comes out smaller than start and is rejected here along with ranges
                // past the end of the file.
                if (end < start || end > (uint) fileImage.Count) {
                    OnError("Section data 0x{0:X8} to 0x{1:X8} lies outside the file", start, end);
                    return false;
                }
                // Predicts the list length after this block: current length plus raw bytes, plus
                // any extra virtual size, rounded up to the alignment. Example: length 0x1000, raw
                // 0x200, virtual 0x280, alignment 0x1000 gives 0x1280, which rounds to 0x2000.
                ulong size = (ulong) unpackedImage.Count + (end - start);
                if (virtualSize > end - start)
                    size += virtualSize - (end - start);
                size = (size + alignment - 1) / alignment * alignment;
                // The running total is checked against SizeOfImage before any byte is added, so a
                // failing block leaves unpackedImage as it was before this call.
                if (size > OptionalHeader.SizeOfImage) {
                    OnError("Sections exceed image size 0x{0:X8}", OptionalHeader.SizeOfImage);
                    return false;
                }
                // copy data
                uint i = start;
                // Copies the raw bytes. Zeros are then appended until virtualSize bytes are
                // covered (raw 0x200 with virtual 0x280 adds 0x80), and more zeros fill out to the
                // next SectionAlignment multiple.
                for (; i < end; i++)
                    unpackedImage.Add(fileImage[(int) i]);
                // pad out with zeros?
                while (i++ - start < virtualSize)
                    unpackedImage.Add(0);
                // pad for alignment
                while (unpackedImage.Count % OptionalHeader.SectionAlignment != 0)
                    unpackedImage.Add(0);
                return true;
            };

            // The headers go in first, padded to one full alignment unit. Each section is then
            // appended in table order, starting at the next alignment boundary after the previous
            // block.
            unpackedImage = new List<byte>();
            // Passing SectionAlignment as the virtual size pads the header block to at least one
            // alignment unit even when SizeOfHeaders is smaller.
            if (!copy(0, OptionalHeader.SizeOfHeaders, OptionalHeader.SectionAlignment))
                return false;
            // A section with SizeOfRawData zero copies nothing but is still padded with zeros to
            // its VirtualSize.
            foreach (var sectionHeader in SectionHeaders)
                if (!copy(sectionHeader.PointerToRawData,
                         sectionHeader.PointerToRawData + sectionHeader.SizeOfRawData,
                         sectionHeader.VirtualSize))
                    return false;
            return true;
        }

        /// <summary>
        /// Export export information
        /// </summary>
        public ImageExportDirectory ExportDirectory { get; set; }

        /// <summary>
        /// Exports file supplies, named as in export Directory
        /// </summary>
        public  List<ExportEntry> Exports { get; set; }

        /// <summary>
        /// load exports table
        /// </summary>
        bool ParseExports()
        {
            // if false, no exports
            ExportDirectory = new ImageExportDirectory();
            // Both ExportDirectory and Exports are replaced with empty objects on every call, so
            // an image without exports still leaves them non-null.
            Exports = new List<ExportEntry>();


            // Read the export information
            // if pointer is to 0, no exports
            int idx = (int) ExportDirectoryEntry.VirtualAddress;
            // A zero export directory RVA means the image has no exports, which counts as success.
            if (idx == 0)
                return true;

            {
                // Reads the 40-byte export directory in its on-disk order at the RVA taken from
                // the first data directory entry.
                ImageExportDirectory ed = ExportDirectory;
                ed.Characteristics = BitUtils.Read4(unpackedImage, ref idx);
                ed.TimeStamp = BitUtils.Read4(unpackedImage, ref idx);
                ed.MajorVersion = BitUtils.Read2(unpackedImage, ref idx);
                ed.MinorVersion = BitUtils.Read2(unpackedImage, ref idx);
                ed.NameRVA = BitUtils.Read4(unpackedImage, ref idx);
                // A separate index follows NameRVA to the null-terminated module name, so idx
                // stays on the directory fields that follow.
                int tempidx = (int) ed.NameRVA;
                ed.Name = BitUtils.ReadNullTerminatedASCII(unpackedImage, ref tempidx);
                ed.Base = BitUtils.Read4(unpackedImage, ref idx);
                ed.NumberOfFunctions = BitUtils.Read4(unpackedImage, ref idx);
                ed.NumberOfNames = BitUtils.Read4(unpackedImage, ref idx);
                ed.AddressOfFunctions = BitUtils.Read4(unpackedImage, ref idx);
                ed.AddressOfNames = BitUtils.Read4(unpackedImage, ref idx);
                ed.AddressOfNameOrdinals = BitUtils.Read4(unpackedImage, ref idx);

                // Only named exports are collected; functions reachable by ordinal alone never get
                // an ExportEntry.
                for (int i = 0; i < ed.NumberOfNames; i++) {
                    var e = new ExportEntry();

                    // The name table holds one 4-byte RVA per name, and each RVA points to a
                    // null-terminated ASCII string.
                    idx = (int) ed.AddressOfNames + 4* i;
                    var tempint = (int) BitUtils.Read4(unpackedImage, ref idx);
                    e.Name = BitUtils.ReadNullTerminatedASCII(unpackedImage, ref tempint);

                    // The ordinal table is parallel to the name table with 2-byte entries, and the
                    // stored value is a zero-based index, so adding Base gives the ordinal.
                    idx = (int) ed.AddressOfNameOrdinals + 2*i;
                    e.Ordinal = BitUtils.Read2(unpackedImage, ref idx) + ed.Base;

                    // Removes Base again to index the 4-byte function table. Example: Base 1 and a
                    // table value of 3 give Ordinal 4, and the address is read from
                    // AddressOfFunctions + 12.
                    idx = (int) ed.AddressOfFunctions + (int) (e.Ordinal - ed.Base)*4;
                    e.AddressRVA = BitUtils.Read4(unpackedImage, ref idx);
                    Exports.Add(e);
                }

                // sort by ordinal
                Exports.Sort(delegate(ExportEntry a, ExportEntry b) { return a.Ordinal.CompareTo(b.Ordinal); });
            }
            return true;
        }

        /// <summary>
        /// Load import table
        /// </summary>
        bool ParseImports(List<byte> image)
        {
            return true;
        }

        /// <summary>
        /// Get all code chunks and starting offsets for disassembly and transformations
        /// </summary>
        public void GetCodeAndEntryPoints(out List<byte> data, out List<uint> entryPoints)
        {
            // Returns a fresh copy of unpackedImage, so callers can change data without affecting
            // this parser. It must follow a successful Parse; otherwise unpackedImage or Exports
            // is null and the loops throw.
            data = new List<byte>();
            entryPoints = new List<uint>();
            // Entry points are RVAs, which callers use directly as indexes into the copied data.
            foreach (var b in unpackedImage)
                data.Add(b);
            entryPoints.Add(OptionalHeader.AddressOfEntryPoint); // main entry point
            foreach (var export in Exports)
                entryPoints.Add(export.AddressRVA);

        }
        #endregion 

        /// <summary>
        /// Reads nSections consecutive 40-byte headers from fileImage starting at offset, reports
        /// each one's flags and alignment, and appends it to a new SectionHeaders list. It always
        /// returns true.
        /// </summary>
        bool ReadSections(ref int offset, ushort nSections)
        {
            SectionHeaders = new List<ImageSectionHeader>(); 

            // test is reassigned to each section's Characteristics before hasFlag is called, and
            // the lambda captures the variable, so hasFlag always checks the current section; the
            // initial value only fixes the type.
            var test = SectionCharacteristics.IMAGE_SCN_CNT_CODE;
            Func<SectionCharacteristics, bool> hasFlag = (SectionCharacteristics flags) => (flags & test) == flags;

            for (int n = 0; n != nSections; ++n)
            {
                var sh = new ImageSectionHeader();
                sh.Parse(fileImage, ref offset);
                // hasFlag(f) is true when every bit of f is set in this section's Characteristics.
                test = sh.Characteristics;

                // parse characteristics
                var sb = new System.Text.StringBuilder();

                if (hasFlag(SectionCharacteristics.IMAGE_SCN_CNT_CODE)) sb.Append("CODE, ");
                if (hasFlag(SectionCharacteristics.IMAGE_SCN_MEM_EXECUTE)) sb.Append("EXECUTABLE, ");
                if (hasFlag(SectionCharacteristics.IMAGE_SCN_MEM_NOT_PAGED)) sb.Append("NOT PAGED, ");
                if (hasFlag(SectionCharacteristics.IMAGE_SCN_MEM_NOT_CACHED)) sb.Append("NOT CACHED, ");
                if (hasFlag(SectionCharacteristics.IMAGE_SCN_MEM_SHARED)) sb.Append("SHARED, ");
                if (hasFlag(SectionCharacteristics.IMAGE_SCN_MEM_READ)) sb.Append("READABLE, ");
                if (hasFlag(SectionCharacteristics.IMAGE_SCN_MEM_WRITE)) sb.Append("WRITEABLE, ");
                if (hasFlag(SectionCharacteristics.IMAGE_SCN_CNT_INITIALIZED_DATA)) sb.Append("INITIALIZED DATA, ");
                if (hasFlag(SectionCharacteristics.IMAGE_SCN_CNT_UNINITIALIZED_DATA)) sb.Append("UNINITIALIZED DATA, ");

                // A zero alignment nibble means no alignment was given, which is reported as the
                // default of 16.
                if ((test & SectionCharacteristics.IMAGE_SCN_ALIGN_MASK) != 0)
                {
                    var alist = new []{
                    SectionCharacteristics.IMAGE_SCN_ALIGN_1BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_2BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_4BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_8BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_16BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_32BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_64BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_128BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_256BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_512BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_1024BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_2048BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_4096BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_8192BYTES,
                    SectionCharacteristics.IMAGE_SCN_ALIGN_MASK
                    };
                    // size doubles alongside the list position: entry 1 is paired with 1 and entry
                    // 5 (code 0x00500000) with 16. A masked value of 0x00F00000 matches the final
                    // entry and prints ALIGN(16384).
                    var size = 1;
                    foreach (var a in alist) {
                        if ((test & SectionCharacteristics.IMAGE_SCN_ALIGN_MASK) == a)
                            sb.Append(string.Format("ALIGN({0})", size));
                        size <<= 1;
                    }
                    
                }
                else
                {
                    // Reports the default alignment when the section sets no alignment code.
                    sb.Append("ALIGN_DEFAULT(16)");
                }



                // Section numbers in the message are 1-based, while the flag text keeps its
                // trailing comma and space.
                OnMessage("Section {0}: {1} Virtual Size 0x{2:X8}, Virtual Address 0x{3:X8}: \n\tFile Address 0x{4:X8}\n\t {5} ",
                    n + 1, sh.Name, sh.VirtualSize, sh.VirtualAddress, sh.PointerToRawData, sb.ToString());

                SectionHeaders.Add(sh);
            }

            return true;
        }

        /// <summary>
        /// parse various PE headers
        /// </summary>
        /// <param name="index">offset to read at; updated as read; at PESignature later</param>
        /// <param name="numberOfSections">load in number of sections</param>
        bool ReadHeaders(ref int index, out ushort numberOfSections)
        {
            // Starts at the NT headers. It checks the signature and machine, reads the file
            // header, and then reads the optional header field by field, so every read must keep
            // the exact on-disk order.
            List<byte> image = fileImage;

            numberOfSections = 0;

            // The four-byte signature must match exactly; anything else ends parsing before the
            // machine field is read.
            UInt32 signature = BitUtils.Read4(image, ref index);
            if (signature != PESignature) {
                OnError("IMAGE_NT_HEADERS signature 0x{0:X8}, not 0x{1:X8}='PE00'", signature, PESignature);
                return false;
            }
            // Only i386 and AMD64 images are accepted; any other machine value ends in the default
            // error branch.
            ushort machine = BitUtils.Read2(image, ref index);
            switch (machine) {
                case MACHINE_I386:
                case IMAGE_FILE_MACHINE_AMD64:
                    numberOfSections = BitUtils.Read2(image, ref index);
                    // Skips the three DWORDs between NumberOfSections and SizeOfOptionalHeader in
                    // the COFF file header.
                    index += 3*4; // skip rest of head 3 dwords
                    ushort sizeOfOptionalHeader = BitUtils.Read2(image, ref index);

                    // 224 and 240 bytes are the standard 32-bit and 64-bit optional header sizes.
                    // Either one is accepted here, and the magic below decides the layout that is
                    // actually read.
                    switch (sizeOfOptionalHeader) {
                        case 0x00E0: // 224
                        case 0x00F0: // 240
                            // load image data structure
                            ImageCharacteristics characteristic = (ImageCharacteristics) BitUtils.Read2(image, ref index);
                            // A flag is present only if all of its bits are set in the file header
                            // Characteristics.
                            Func<ImageCharacteristics, bool> hasFlag = 
                                (testChar) => (characteristic & testChar) == testChar; // generic test
                            // An image flagged as both DLL and executable reports both messages
                            // and is accepted.
                            bool isDLL = hasFlag(ImageCharacteristics.IMAGE_FILE_DLL);
                            bool isExe = hasFlag(ImageCharacteristics.IMAGE_FILE_EXECUTABLE_IMAGE);
                            if (!isDLL && !isExe) {
                                OnError("Image is not EXE or DLL");
                                return false;
                            }
                            if (isDLL) this.OnInfo("Image is DLL");
                            if (isExe) this.OnInfo("Image is EXE");

                            // main is optional header
                            OptionalHeader = new OptionalHeaderXX();
                            OptionalHeaderXX header = OptionalHeader;

                            // The magic must be a PE32 or PE32+ value. It sets BitDepth, which
                            // changes the width of later fields, so nothing after this point is
                            // read until it is known.
                            header.Magic = BitUtils.Read2(image, ref index);
                            if (header.Magic == IMAGE_NT_OPTIONAL_HDR64_MAGIC) {
                                BitDepth = BitDepths.Depth64;
                            }
                            else if (header.Magic == IMAGE_NT_OPTIONAL_HDR32_MAGIC) {
                                BitDepth = BitDepths.Depth32;
                            }
                            else {
                                OnError("Unknown code type: not 32 or 64 bit.");
                                return false;
                            }
                            // The two linker version fields are single bytes, read directly from
                            // the list instead of through BitUtils.
                            header.MajorLinkerVersion = image[index++];
                            header.MinorLinkerVersion = image[index++];
                            header.SizeOfCode = BitUtils.Read4(image, ref index);
                            header.SizeofInitializedData = BitUtils.Read4(image, ref index);
                            header.SizeOfUninitializedData = BitUtils.Read4(image, ref index);
                            header.AddressOfEntryPoint = BitUtils.Read4(image, ref index);
                            header.BaseOfCode = BitUtils.Read4(image, ref index);
                            // PE32 has a BaseOfData DWORD and a 4-byte ImageBase, while PE32+ has
                            // no BaseOfData and an 8-byte ImageBase. After this branch both
                            // layouts line up again at SectionAlignment.
                            if (BitDepth == BitDepths.Depth32) {
                                header.BaseOfData = BitUtils.Read4(image, ref index);
                                header.ImageBase = BitUtils.Read4(image, ref index);
                                this.OnMessage("Image base 0x{0:X8}", header.ImageBase);
                            }
                            else if (BitDepth == BitDepths.Depth64) {
                                header.ImageBase = BitUtils.Read8(image, ref index);
                                this.OnMessage("Image base 0x{0:X16}", header.ImageBase);
                            }
                            // UnpackSections relies on this value for padding and rejects zero.
                            header.SectionAlignment = BitUtils.Read4(image, ref index);

                            this.OnMessage("Section Alignment 0x{0:X8}", header.SectionAlignment);

                            header.FileAlignment = BitUtils.Read4(image, ref index);
                            header.MajorOperatingSystemVersion = BitUtils.Read2(image, ref index);
                            header.MinorOperatingSystemVersion = BitUtils.Read2(image, ref index);
                            header.MajorImageSystemVersion = BitUtils.Read2(image, ref index);
                            header.MinorImageSystemVersion = BitUtils.Read2(image, ref index);
                            header.MajorSubsystemVersion = BitUtils.Read2(image, ref index);
                            header.MinorSubsystemVersion = BitUtils.Read2(image, ref index);
                            header.Win32VersionValue = BitUtils.Read4(image, ref index);
                            header.SizeOfImage = BitUtils.Read4(image, ref index);
                            this.OnMessage("Image size 0x{0:X8}", header.SizeOfImage);
                            header.SizeOfHeaders = BitUtils.Read4(image, ref index);
                            header.Checksum = BitUtils.Read4(image, ref index);
                            header.Subsystem = BitUtils.Read2(image, ref index);
                            // Only the native, console and GUI subsystems are accepted; any other
                            // value ends header parsing with an error.
                            switch (header.Subsystem) {
                                case IMAGE_SUBSYSTEM_NATIVE:
                                    this.OnMessage("Native subsystem");
                                    break;

                                case IMAGE_SUBSYSTEM_WINDOWS_CUI:
                                    this.OnMessage("Command line subsystem");
                                    break;

                                case IMAGE_SUBSYSTEM_WINDOWS_GUI:
                                    this.OnMessage("GUI subsystem");
                                    break;

                                default:
                                    this.OnError("Unsupported subsystem");
                                    return false;
                            }
                            header.DllCharcteristics = BitUtils.Read2(image, ref index);
                            // The stack and heap reserve and commit sizes are 4 bytes each in PE32
                            // and 8 bytes in PE32+.
                            if (BitDepth == BitDepths.Depth32) {
                                header.SizeOfStackReserve = BitUtils.Read4(image, ref index);
                                header.SizeOfStackCommit = BitUtils.Read4(image, ref index);
                                header.SizeOfHeapReserve = BitUtils.Read4(image, ref index);
                                header.SizeOfHeapCommit = BitUtils.Read4(image, ref index);
                            }
                            else {
                                header.SizeOfStackReserve = BitUtils.Read8(image, ref index);
                                header.SizeOfStackCommit = BitUtils.Read8(image, ref index);
                                header.SizeOfHeapReserve = BitUtils.Read8(image, ref index);
                                header.SizeOfHeapCommit = BitUtils.Read8(image, ref index);
                            }
                            header.LoaderFlags = BitUtils.Read4(image, ref index);
                            header.NumberOfRvaAndSizes = BitUtils.Read4(image, ref index);

                            // Exactly 16 data directory entries are required, so the skip
                            // arithmetic below always moves past the same 128-byte table.
                            if (header.NumberOfRvaAndSizes != 16) {
                                this.OnError("Weird number of RVA entries {0} not 16", header.NumberOfRvaAndSizes);
                                return false;
                            }

                            // Entry 0 is the export table and entry 1 is the import table, each an
                            // 8-byte RVA and size pair.
                            ExportDirectoryEntry = ReadDataDirectory(ref index);
                            ImportDirectoryEntry = ReadDataDirectory(ref index);
                            // Skips entries 2 to 11 (ten entries of 8 bytes) to reach entry 12,
                            // the import address table.
                            index +=  80;
                            IATDirectory = ReadDataDirectory(ref index);

                            // Entries 0 to 12 have now been read or skipped, so (16 - 13) * 8 = 24
                            // more bytes leave index at the first section header.
                            index += (int) (header.NumberOfRvaAndSizes - 13)*8;
                            return true;
                        default:
                            OnError("Unknown IMAGE_OPTIONAL_HEADER size");
                            return false;
                    }
                default:
                    OnError("Image not for 386 or x64 machine");
                    return false;
            }

        }

        // image data directories entry info
        private DataDirectoryEntry ReadDataDirectory(ref int index)
        {
            // Reads one 8-byte directory entry from fileImage, the RVA first and then the size,
            // and moves index past both.
            var result = new DataDirectoryEntry() { VirtualAddress =  BitUtils.Read4(fileImage, ref index) , Size = BitUtils.Read4(fileImage, ref index) };
            return result;
        }

        /// <summary>
        /// Set by ReadHeaders from data directory 0; a VirtualAddress of zero tells ParseExports
        /// there are no exports.
        /// </summary>
        public DataDirectoryEntry ExportDirectoryEntry { get; set; }

        public DataDirectoryEntry ImportDirectoryEntry { get; set; }

        public DataDirectoryEntry IATDirectory { get; set; }


        #region structs
        /// <summary>
        /// One class holds both optional header layouts: fields that exist only in PE32 keep their
        /// default of zero for PE32+, and the 64-bit-capable fields use UInt64 for both.
        /// </summary>
        public class OptionalHeaderXX
        {
            public UInt16 Magic { get; set; }
            public byte MajorLinkerVersion { get; set; }
            public byte MinorLinkerVersion { get; set; }
            public UInt32 SizeOfCode { get; set; }
            public UInt32 SizeofInitializedData { get; set; }
            public UInt32 SizeOfUninitializedData { get; set; }
            public UInt32 AddressOfEntryPoint { get; set; }
            public UInt32 BaseOfCode { get; set; }
            public UInt32 BaseOfData { get; set; }
            public UInt64 ImageBase { get; set; } // 32..64 bits
            public UInt32 SectionAlignment { get; set; }
            public UInt32 FileAlignment { get; set; }
            public UInt16 MajorOperatingSystemVersion { get; set; }
            public UInt16 MinorOperatingSystemVersion { get; set; }
            public UInt16 MajorImageSystemVersion { get; set; }
            public UInt16 MinorImageSystemVersion { get; set; }
            public UInt16 MajorSubsystemVersion { get; set; }
            public UInt16 MinorSubsystemVersion { get; set; }
            public UInt32 Win32VersionValue { get; set; }
            public UInt32 SizeOfImage { get; set; }
            public UInt32 SizeOfHeaders { get; set; }
            public UInt32 Checksum { get; set; }
            public UInt16 Subsystem { get; set; }
            public UInt16 DllCharcteristics { get; set; }
            public UInt64 SizeOfStackReserve { get; set; }
            public UInt64 SizeOfStackCommit { get; set; }
            public UInt64 SizeOfHeapReserve { get; set; }
            public UInt64 SizeOfHeapCommit { get; set; }
            public UInt32 LoaderFlags { get; set; }
            public UInt32 NumberOfRvaAndSizes { get; set; }
        }

        /// <summary>
        /// Data found in the image directory.
        /// </summary>
        public class DataDirectoryEntry
        {
            /// <summary>
            /// VirtualAddress is an RVA into the loaded image rather than a file offset, which is
            /// why ParseExports indexes unpackedImage with it.
            /// </summary>
            public UInt32 VirtualAddress { get; set; }
            public UInt32 Size { get; set; }
        }
        #endregion
    }
}
