// Stand-in for the game client: appends the arguments it received, one a line, to client.log
// beside itself and ends.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        File.AppendAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "client.log"), args);
    }
}
