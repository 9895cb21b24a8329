using System;
using System.Collections.Generic;
using System.Linq;

namespace Tests
{
    /// <summary>
    /// A minimal 32-bit PE image: headers in the first 0x200 bytes, one code section at RVA 0x1000
    /// holding the given code, the entry point at its start.
    /// </summary>
    static class PEImage
    {
        public static List<byte> Build(byte[] code)
        {
            var image = new byte[0x400];
            Action<int, uint, int> put = (offset, value, size) =>
            {
                for (int i = 0; i < size; i++)
                    image[offset + i] = (byte)(value >> (8 * i));
            };
            put(0, 0x5A4D, 2);          // MZ
            put(0x3C, 0x80, 4);         // e_lfanew
            put(0x80, 0x4550, 4);       // PE\0\0
            put(0x84, 0x14C, 2);        // i386
            put(0x86, 1, 2);            // one section
            put(0x94, 0xE0, 2);         // optional header size
            put(0x96, 0x0102, 2);       // executable, 32-bit
            put(0x98, 0x10B, 2);        // PE32
            put(0x9C, 0x200, 4);        // SizeOfCode
            put(0xA8, 0x1000, 4);       // AddressOfEntryPoint
            put(0xAC, 0x1000, 4);       // BaseOfCode
            put(0xB4, 0x400000, 4);     // ImageBase
            put(0xB8, 0x1000, 4);       // SectionAlignment
            put(0xBC, 0x200, 4);        // FileAlignment
            put(0xD0, 0x2000, 4);       // SizeOfImage
            put(0xD4, 0x200, 4);        // SizeOfHeaders
            put(0xDC, 3, 2);            // console subsystem
            put(0xF4, 16, 4);           // NumberOfRvaAndSizes
            put(0x178, 0x7865742E, 4);  // .tex(t)
            put(0x17C, 0x74, 1);
            put(0x180, 0x200, 4);       // VirtualSize
            put(0x184, 0x1000, 4);      // VirtualAddress
            put(0x188, 0x200, 4);       // SizeOfRawData
            put(0x18C, 0x200, 4);       // PointerToRawData
            put(0x19C, 0x60000020, 4);  // code, execute, read
            code.CopyTo(image, 0x200);
            return image.ToList();
        }
    }
}
