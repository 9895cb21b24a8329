/*
 * Defines a fixed set of x86 register descriptors, each with a bit width, a flag for use outside
 * 64-bit mode and a RegisterName. Each descriptor is created once as a static field and shared.
 * TryParse maps a name string to one of these shared instances. It turns the text into a
 * RegisterName value and uses that number as an index into the static Registers array. That array
 * must list the registers in the same order as the enum, and only names up to ST7 have an
 * instance.
 */
using Dalvolia.Binary.X86;
using System.Runtime.CompilerServices;
using System;

namespace Dalvolia.Binary.X86
{
    /// <summary>
    /// X86 registers
    /// </summary>
    public class X86Register
    {
        /// <summary>
        /// Bit size of an X86 register.
        /// Does not include coprocessor registers, which are 80 bits.
        /// </summary>
        public int BitSize { get; private set; }
        /// <summary>
        /// True for registers usable outside 64-bit mode; the R-prefixed 64-bit registers and XMM8
        /// to XMM15 are created with false.
        /// </summary>
        public bool Available32 {get;private set;}
        /// <summary>
        /// Also serves as the index into Registers, but only for names from AL through ST7.
        /// </summary>
        public RegisterName Name { get; private set; }

        /// <summary>
        /// Protected, so outside this class and its subclasses no new register objects can be made;
        /// the shared static fields are the registers callers get.
        /// </summary>
        protected X86Register(int bitSize, bool availableIn32Bit, RegisterName name) {
            this.BitSize = bitSize;
            this.Available32 = availableIn32Bit;
            this.Name = name;
        }

        private X86Register()
        {
            
        }

        /// <summary>
        /// X86 registers
        /// </summary>
        public enum RegisterName
        {
            /// <summary>
            /// TryParse uses each member's numeric value as an index into Registers, so the members
            /// from AL through ST7 must keep the same order as that array; inserting a name
            /// anywhere before ST7 would make lookups return the wrong register.
            /// </summary>
            AL, AH, AX, EAX, RAX,
            BL, BH, BX, EBX, RBX,
            CL, CH, CX, ECX, RCX,
            DL, DH, DX, EDX, RDX,
            CS, SS, DS, ES, FS, GS,
            SI, ESI, RSI,
            DI, EDI, RDI,
            SP, ESP, RSP,
            BP, EBP, RBP,
            FLAGS, EFLAGS, RFLAGS,
            MMX0, MMX1, MMX2, MMX3, MMX4, MMX5, MMX6, MMX7,
            XMM0, XMM1, XMM2, XMM3, XMM4, XMM5, XMM6, XMM7,
            XMM8, XMM9, XMM10, XMM11, XMM12, XMM13, XMM14, XMM15,
            ST, ST0, ST1, ST2, ST3, ST4, ST5, ST6, ST7,

            /// <summary>
            /// Names from GDTR onward have values of 74 or more, past the 74 entries of Registers,
            /// so TryParse returns false for them and no X86Register exists for them.
            /// </summary>
            GDTR, LDTR, IDTR,
            // 64 bit extensions
            R8, R9, R10, R11, R12, R13, R14, R15,
            R8D, R9D, R10D, R11D, R12D, R13D, R14D, R15D,
            R8W, R9W, R10W, R11W, R12W, R13W, R14W, R15W,
            R8B, R9B, R10B, R11B, R12B, R13B, R14B, R15B,
            CR0, CR1, CR2, CR3, CR4, TR4, TR5, TR6, TR7, DR0, DR1, DR2, DR3, DR6, DR7,
            IP, EIP, RIP, MXCSR
        }

        /// <summary>
        /// Type of a register
        /// </summary>
        public enum RegisterType
        {
            /// <summary>
            /// r8 r8 r8b
            /// </summary>
            r8,
            /// <summary>
            /// r16 r16 r16w
            /// </summary>
            r16,
            /// <summary>
            /// r32 r32 r32d
            /// </summary>
            r32,
            /// <summary>
            /// r64 r64 r64b
            /// </summary>
            r64,
            /// <summary>
            /// mm64
            /// </summary>
            mmx,
            /// <summary>
            /// xmm128
            /// </summary>
            xmm
        };


        /// <summary>
        /// One shared instance per register, so code can compare registers by reference; TryParse
        /// hands back these same objects.
        /// </summary>
        public static X86Register
        /// <summary>
        /// Accumulators
        /// </summary>
 AL = new X86Register(8,true,RegisterName.AL), AH = new X86Register(8,true,RegisterName.AH),
            AX = new X86Register(16,true,RegisterName.AX), EAX = new X86Register(32, true, RegisterName.EAX), RAX = new X86Register(64, false, RegisterName.RAX),
        /// <summary>
        /// B : base
        /// </summary>
                           BL = new X86Register(8,true,RegisterName.BL), BH = new X86Register(8,true,RegisterName.BH),
            BX = new X86Register(16, true, RegisterName.BX), EBX = new X86Register(32, true, RegisterName.EBX), RBX = new X86Register(64, false, RegisterName.RBX),
        /// <summary>
        /// C : count
        /// </summary>
                           CL = new X86Register(8,true,RegisterName.CL), CH = new X86Register(8,true,RegisterName.CH),
            CX = new X86Register(16, true, RegisterName.CX), ECX = new X86Register(32, true, RegisterName.ECX), RCX = new X86Register(64, false, RegisterName.RCX),
        /// <summary>
        /// D : data
        /// </summary>
                           DL = new X86Register(8,true,RegisterName.DL), DH = new X86Register(8,true,RegisterName.DH),
            DX = new X86Register(16, true, RegisterName.DX), EDX = new X86Register(32, true, RegisterName.EDX), RDX = new X86Register(64, false, RegisterName.RDX),
 
            // MM registers
            MMX0 = new X86Register(64,true,RegisterName.MMX0),
            MMX1 = new X86Register(64,true,RegisterName.MMX1),
            MMX2 = new X86Register(64,true,RegisterName.MMX2),
            MMX3 = new X86Register(64,true,RegisterName.MMX3),
            MMX4 = new X86Register(64,true,RegisterName.MMX4),
            MMX5 = new X86Register(64,true,RegisterName.MMX5),
            MMX6 = new X86Register(64,true,RegisterName.MMX6),
            MMX7 = new X86Register(64,true,RegisterName.MMX7),
            // XMM registers
            XMM0 = new X86Register(128, true, RegisterName.XMM0),
            XMM1 = new X86Register(128, true, RegisterName.XMM1),
            XMM2 = new X86Register(128, true, RegisterName.XMM2),
            XMM3 = new X86Register(128, true, RegisterName.XMM3),
            XMM4 = new X86Register(128, true, RegisterName.XMM4),
            XMM5 = new X86Register(128, true, RegisterName.XMM5),
            XMM6 = new X86Register(128, true, RegisterName.XMM6),
            XMM7 = new X86Register(128, true, RegisterName.XMM7),
            XMM8 = new X86Register(128, false, RegisterName.XMM8),
            XMM9 = new X86Register(128, false, RegisterName.XMM9),
            XMM10 = new X86Register(128, false, RegisterName.XMM10),
            XMM11 = new X86Register(128, false, RegisterName.XMM11),
            XMM12 = new X86Register(128, false, RegisterName.XMM12),
            XMM13 = new X86Register(128, false, RegisterName.XMM13),
            XMM14 = new X86Register(128, false, RegisterName.XMM14),
            XMM15 = new X86Register(128, false, RegisterName.XMM15),

        /// <summary>
        /// Stack pointer (ESP32, RSP64)
        /// </summary>
                           SP = new X86Register(16, true, RegisterName.SP), ESP = new X86Register(32, true, RegisterName.ESP), RSP = new X86Register(64, false, RegisterName.RSP),
        /// <summary>
        /// Stack base pointer (EBP32)
        /// </summary>
                           BP = new X86Register(16, true, RegisterName.BP), EBP = new X86Register(32, true, RegisterName.EBP), RBP = new X86Register(64, false, RegisterName.RBP),
        /// <summary>
        /// Source Index for string operations
        /// </summary>
        SI = new X86Register(16, true, RegisterName.SI), ESI = new X86Register(32, true, RegisterName.ESI), RSI = new X86Register(64, false, RegisterName.RSI),
        /// <summary>
        /// Destination Index for string operations
        /// </summary>
        DI = new X86Register(16, true, RegisterName.DI), EDI = new X86Register(32, true, RegisterName.EDI), RDI = new X86Register(64, false, RegisterName.RDI),
        /// <summary>
        /// Miscellany flags
        /// </summary>
        FLAGS = new X86Register(16, true, RegisterName.FLAGS), EFLAGS = new X86Register(32, true, RegisterName.EFLAGS), RFLAGS = new X86Register(64, false, RegisterName.RFLAGS),
        /// <summary>
        /// Selectors
        /// </summary>
        CS = new X86Register(16, true, RegisterName.CS), SS = new X86Register(16, true, RegisterName.SS), DS = new X86Register(16, true, RegisterName.DS), ES = new X86Register(16, true, RegisterName.ES), FS = new X86Register(16, true, RegisterName.FS), GS = new X86Register(16, true, RegisterName.GS),
        /// <summary>
        /// Coprocessor registers: 80 bits
        /// </summary>
        ST = new X86Register(80, true, RegisterName.ST), ST0 = new X86Register(80, true, RegisterName.ST0), ST1 = new X86Register(80, true, RegisterName.ST1), ST2 = new X86Register(80, true, RegisterName.ST2), ST3 = new X86Register(80, true, RegisterName.ST3), ST4 = new X86Register(80, true, RegisterName.ST4), ST5 = new X86Register(80, true, RegisterName.ST5), ST6 = new X86Register(80, true, RegisterName.ST6), ST7 = new X86Register(80, true, RegisterName.ST7);
            


        /// <summary>
        /// Prints the enum name, so EAX prints as "EAX".
        /// </summary>
        public override string ToString()
        {
            return this.Name.ToString();
        }

        /// <summary>
        /// Must stay after the register fields above, because static initializers run in textual
        /// order and an earlier array would capture nulls. Entry i holds the register whose
        /// RegisterName value is i: index 0 is AL, 3 is EAX, 73 is ST7.
        /// </summary>
        static readonly X86Register[] Registers =
        {
           // byte
           AL, AH, AX, EAX, RAX,
           BL, BH, BX, EBX, RBX,
           CL, CH, CX, ECX, RCX,
           DL, DH, DX, EDX, RDX,
           // segment
           CS, SS, DS, ES, FS, GS,
           SI, ESI, RSI,
           DI, EDI, RDI,
           SP, ESP, RSP,
           BP, EBP, RBP,
            FLAGS, EFLAGS, RFLAGS,
           // mmx
           MMX0, MMX1, MMX2, MMX3, MMX4, MMX5, MMX6, MMX7,
            XMM0, XMM1, XMM2, XMM3, XMM4, XMM5, XMM6, XMM7, XMM8, XMM9, XMM10, XMM11, XMM12, XMM13, XMM14, XMM15,
           // coprocessor
           ST, ST0, ST1, ST2, ST3, ST4, ST5, ST6, ST7
        };

        /// <summary>
        /// Accepts names exactly as spelled in the enum; numeric strings, which Enum.TryParse
        /// would take as values, and names outside the array fail.
        /// </summary>
        public static bool TryParse(string text, out X86Register register)
        {
            // An out parameter must be assigned on every path, so failures return false with a
            // null register.
            register = null;
            RegisterName name;
            // Enum.IsDefined with a string matches names case-sensitively, so "eax" fails, and a
            // null text throws here instead of returning false. For "EAX", TryParse gives value 3
            // and Registers[3] is returned. "R8" is defined but lies past the array, so the bounds
            // test rejects it.
            if (Enum.IsDefined(typeof(RegisterName), text) && Enum.TryParse(text, out name) && (int) name >= 0 && (int) name < Registers.Length) {
                register = Registers[(int) name];
                return true;
            }
            return false;
        }

    }
}
