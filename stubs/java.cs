// Stand-in for the private Java 21 runtime's bin/java.exe (and javaw.exe): not Java. It prints its
// arguments and the JVM settings it was given, copies the jar's text lines to its output, and exits
// with N where the jar holds a line "exit N", else 0.
using System;
using System.IO;

internal static class Java
{
    private static int Main(string[] args)
    {
        Console.WriteLine("java " + string.Join(" ", args));
        foreach (string name in new[] { "JAVA_HOME", "JDK_JAVA_OPTIONS", "JAVA_TOOL_OPTIONS", "_JAVA_OPTIONS" })
            Console.WriteLine(name + "=" + Environment.GetEnvironmentVariable(name));
        int code = 0;
        foreach (string line in File.ReadAllLines(args[Array.IndexOf(args, "-jar") + 1]))
        {
            Console.Error.WriteLine(line);
            if (line.StartsWith("exit ")) code = int.Parse(line.Substring(5));
        }
        return code;
    }
}
