using System;
using System.IO;

namespace Example
{
    // The start: `dotnet run --project example [--dev] [commands.txt]`. Commands come one a line
    // from the named file, or else from standard input.
    public static class Program
    {
        public static void Main(string[] args)
        {
            bool dev = Array.IndexOf(args, "--dev") >= 0;
            string file = Array.Find(args, a => a != "--dev");
            Host host = Host.Start(dev, Console.Out);
            TextReader input = file != null ? new StreamReader(file) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                Console.WriteLine("> " + line);
                host.Do(line);
            }
        }
    }
}
