// Stand-in for the DataEye analytics SDK: it records and prints the calls and sends nothing.
using System;
using System.Collections.Generic;

public static class DataEyeCensus
{
    public static readonly List<string> calls = new List<string>();

    public static void GAInit(string channelId)
    {
        Record("GAInit " + channelId);
    }

    public static void GAExit()
    {
        Record("GAExit");
    }

    private static void Record(string call)
    {
        calls.Add(call);
        Console.WriteLine("DataEye " + call);
    }
}
