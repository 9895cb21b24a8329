/* Test input for OBDAREX -p and -d: a 32-bit DLL with three named exports, whose ordinals
   (exports.def) are not in name order.
   Build: i686-w64-mingw32-gcc -O2 -s -shared -o exports.dll exports.c exports.def */
int Add(int a, int b) { return a + b; }
int Multiply(int a, int b) { return a * b; }
int Negate(int a) { return -a; }
