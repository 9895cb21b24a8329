namespace Dalvolia.OBDAREX
{
    using System.Collections.Generic;
    using Dalvolia.Binary;

    /// <summary>
    /// Known 32-bit x86 instructions for ConsoleDisassemblerTester: each is the instruction's
    /// bytes as a hex string and the text the decoder is expected to give for it.
    /// </summary>
    class TestData
    {
        static readonly string[,] tests =
        {
            { "40", "INC EAX" }, // register in the opcode
            { "5D", "POP EBP" },
            { "B878563412", "MOV EAX,12345678h" }, // Iv
            { "B105", "MOV CL,5h" }, // Ib to a byte register
            { "89C8", "MOV EAX,ECX" }, // E/G mod 11
            { "8B01", "MOV EAX,[0*+ECX]" }, // mod 00
            { "8B4508", "MOV EAX,[0*+EBP+8h]" }, // mod 01 disp8
            { "8B8D00010000", "MOV ECX,[0*+EBP+100h]" }, // mod 10 disp32
            { "8B0D78563412", "MOV ECX,[12345678h]" }, // mod 00 rm 101 disp32 only
            { "8B442404", "MOV EAX,[ESP++4h]" }, // SIB with base and disp8
            { "8B048578563412", "MOV EAX,[4*EAX++12345678h]" }, // SIB with no base disp32
            { "8D0C80", "LEA ECX,[4*EAX+EAX]" }, // SIB scale 4 no disp
            { "8D4508", "LEA EAX,[0*+EBP+8h]" }, // M-only
            { "83C004", "ADD EAX,4h" }, // Ib
            { "0578563412", "ADD EAX,12345678h" }, // Iz
            { "C20800", "RETN 8h" }, // Iw
            { "C8100000", "ENTER 0h,10h" }, // ENTER Iw Ib
            { "EBFE", "JMP FEh" }, // Jb
            { "E800000000", "CALL 0h" }, // Jz call
            { "0F8410000000", "JE 10h" }, // Jz 0F
            { "A078563412", "MOV AL,[12345678h]" }, // Ob
            { "A378563412", "MOV [12345678h],EAX" }, // Ov
            { "9A785634123412", "CALLF [12345678h]" }, // Ap
            { "8CD8", "MOV EAX," }, // Sw
            { "8ED8", "MOV ,AX" }, // Sw
            { "D945F8", "FLD [0*+EBP+F8h]" }, // x87 memory
            { "DD1C24", "FSTP [ESP+]" }, // x87 memory SIB
            { "D9C9", "FXCH ST0,ST1" }, // x87 register
            { "DEC9", "FMULP ST1,ST0" }, // x87 register
            { "D9E8", "FLD1" }, // x87 no operand
            { "DFE0", "FNSTSW AX" }, // x87 AX
            { "0F6FC1", "MOVQ MMX0,MMX1" }, // MMX
            { "0FFCC1", "PADDB MMX0,MMX1" }, // MMX
            { "0F71D004", "PSRLW ,4h" }, // MMX group
            { "0F28C1", "MOVAPS XMM0,XMM1" }, // SSE
            { "660F6FC1", "MOVDQA XMM0,XMM1" }, // SSE 66
            { "F30F1045F8", "MOVSS XMM0,[0*+EBP+F8h]" }, // SSE F3
            { "F20F5EC1", "DIVSD XMM0,XMM1" }, // SSE F2
            { "660FEFC0", "PXOR XMM0,XMM0" }, // SSE2
            { "F20F7CC1", "HADDPS XMM0,XMM1" }, // SSE3
            { "660F3800C1", "PSHUFB XMM0,XMM1" }, // SSSE3 three-byte
            { "660F3A0FC104", "PALIGNR XMM0,XMM1,4h" }, // SSSE3 three-byte imm
            { "660F3817C1", "PTEST XMM0,XMM1" }, // SSE4.1
            { "0FBAE005", "BT EAX,5h" }, // 0F group /4
            { "0F01D0", "XGETBV" }, // 0F 01 register form
            { "0F0110", "LGDT [0*+EAX]" }, // 0F 01 memory form
            { "0F00D8", "LTR AX" }, // 0F 00 group
            { "0FAEF0", "MFENCE" }, // 0F AE register form
            { "0FC70E", "CMPXCHG8B [0*+ESI]" }, // 0F C7 memory form
            { "0F44C1", "CMOVE EAX,ECX" }, // CMOVcc
            { "0F94C0", "SETE AL" }, // SETcc
            { "0FB6C0", "MOVZX EAX,AL" }, // MOVZX
            { "0FC8", "BSWAP EAX" }, // BSWAP
            { "0FA2", "CPUID" }, // CPUID
            { "0F1F4000", "NOP [0*+EAX+0h]" }, // NOP Ev
            { "0FAFC1", "IMUL EAX,ECX" }, // IMUL Gv Ev
            { "0FA4C204", "SHLD EDX,EAX,4h" }, // SHLD Ib
            { "0FC1C8", "XADD EAX,ECX" }, // XADD
            { "6BC00A", "IMUL EAX,EAX,Ah" }, // IMUL 3 operands
            { "F7D8", "NEG EAX" }, // group 3
            { "C1E005", "SHL EAX,5h" }, // group 2
            { "FEC0", "INC AL" }, // group 4
            { "807D0800", "CMP [0*+EBP+8h],0h" }, // group 1
            { "FF248578563412", "JMP [4*EAX++12345678h]" }, // group 5 jump table
            { "FC", "OBDAREX" }, // clear direction flag
            { "6689C8", "MOV AX,CX" }, // 66 prefix
            { "66053412", "ADD AX,1234h" }, // 66 prefix Iz
            { "64A100000000", "MOV EAX,[0h]" }, // segment override
            { "F00FB10A", "CMPXCHG [0*+EDX],ECX" }, // LOCK
            { "F3A5", "MOVSD" }, // REP
            { "F390", "PAUSE" }, // PAUSE
        };

        public int TestCount { get { return tests.GetLength(0); } }

        public void GetTest(int index, out List<byte> bytes, out string expected)
        {
            bytes = BitUtils.ConvertHexStringToBytes(tests[index, 0]);
            expected = tests[index, 1];
        }
    }
}
