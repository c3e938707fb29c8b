/*
 * Part of the stand-in for kernel32 (see win32.c): a sender that writes its argument to the debug
 * output with OutputDebugString, so that a debug monitor has another process to capture.
 * Usage: dbwin-send TEXT
 */
void OutputDebugString(const char *text);

int main(int argc, char **argv)
{
    if (argc != 2)
        return 2;
    OutputDebugString(argv[1]);
    return 0;
}
