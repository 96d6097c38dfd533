/*
 * Reads a request file, sends its text through PProConnect's SendJSON to the given URL with the
 * given version, and writes the response to a file or to stdout. Options are read in one pass over
 * "--" keys, each taking the next argument as its value except --log. Line breaks are removed from
 * both the request and the response text.
 */
using System;
using System.Linq;
using System.IO;
using PProConnect;

namespace PProConnectConsole
{
    class PProConnectConsole
    {
        static void Main(string[] args)
        {

            string input, lc_url, version, output;
            input = lc_url = version = output = null;
            bool logging = false;

            if (args.Length == 0)
            {
                Console.WriteLine("Usage: PProConnectConsole.exe --input <request file> --lc-url <liveconnect url> --version <app version> --output <response file>");
                Console.WriteLine("\tIf output is not specified, prints to stdout");
                return;
            }

            // Keys are lowercased, so "--INPUT" also matches. For "--input a.json --log" the loop
            // stores a.json and skips it, then sees --log and skips nothing. An unknown "--" key
            // still skips the argument after it.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--"))
                {
                    string key = args[i].ToLower();
                    string val = null;
                    // A key given as the last argument gets a null value.
                    if (i + 1 < args.Length)
                    {
                        val = args[i + 1];
                    }

                    switch (key)
                    {
                        case "--input":
                            input = val;
                            break;
                        case "--lc-url":
                            lc_url = val;
                            break;
                        case "--version":
                            version = val;
                            break;
                        case "--output":
                            output = val;
                            break;
                        case"--log":
                            logging = true;
                            break;
                    }
                    if (key != "--log")
                    {
                        i++;
                    }
                }
            }
            // Output is optional. Missing input, URL or version throws instead of printing the
            // usage text.
            if (input == null || lc_url == null || version == null)
            {
                throw new Exception("Required options not specified");
            }
            if (logging) {
                Console.WriteLine("Args {0} {1} {2} {3}", lc_url, version, input, output);
            }

            PProConnect.PProConnect connect = new PProConnect.PProConnect(lc_url, version)
            {
                bMCSPEnabled = false,
            };
            if (logging) {
                Console.WriteLine("mcsp enabled {0}", connect.bMCSPEnabled);
            }

            // ReadAllLines drops line terminators and Join adds no separator, so a multi-line
            // request is sent as one line.
            string inTxt = string.Join("", File.ReadAllLines(input));
            string outTxt = connect.SendJSON(inTxt);
            // The response is flattened to one line before it is printed or written.
            outTxt = outTxt.Replace("\n", "").Replace("\r", "");

            if (logging) {
                Console.WriteLine("In file {0}\n\nOut file {1}", inTxt, outTxt);
            }

            // With no --output, the response goes to stdout.
            if (output == null)
            {
                Console.WriteLine(outTxt);
            }
            else
            {
                File.WriteAllText(output, outTxt);
            }
        }
    }
}
