/* Test input for OBDAREX -p/-d: a small 32-bit console program with a loop, calls and a dense
   switch that compiles to a jump table.
   Build: i686-w64-mingw32-gcc -O2 -s -o sample.exe sample.c */
#include <stdio.h>

static int __attribute__((noinline)) classify(int k, int x)
{
    switch (k) {
    case 0: return x + 11;
    case 1: return x * 23;
    case 2: return x - 37;
    case 3: return x ^ 41;
    case 4: return x << 5;
    case 5: return x / 61;
    case 6: return x | 79;
    case 7: return x % 83;
    default: return -1;
    }
}

static int __attribute__((noinline)) sum(const int *v, int n)
{
    int total = 0;
    for (int i = 0; i < n; i++)
        total += v[i] * 3;
    return total;
}

int main(int argc, char **argv)
{
    int values[8];
    for (int i = 0; i < 8; i++)
        values[i] = classify((argc + i) % 9, argc * i);
    printf("%d\n", sum(values, 8));
    return 0;
}
