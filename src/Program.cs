using System;

namespace tallaLix
{
    internal class Program
    {
        /// <summary>
        /// Writes the NETWORK report to the path given as the one argument. The exit code is what
        /// NetworkInfoCollector.Execute returns.
        /// </summary>
        internal static Int32 Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: tallaLix OUT.xml");
                return 1;
            }

            return NetworkInfoCollector.Execute(args[0]);
        }
    }
}
