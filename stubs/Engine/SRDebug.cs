// Stand-in for the SRDebugger in-game debug console: it records and prints Init and shows nothing.
using System;

public static class SRDebug
{
    public static int initCalls;

    public static void Init()
    {
        initCalls++;
        Console.WriteLine("SRDebug Init");
    }
}
