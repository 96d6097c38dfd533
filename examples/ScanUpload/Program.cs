/*
 * Uploads files named on the command line to a scanning service. It pings the service, signs in
 * the given user and loads settings, then reads every file into one DocumentData as base64 and
 * sends it, printing each progress percentage.
 */
using System;
using System.IO;
using PProConnect;

namespace ScanUpload
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: ScanUpload <service url> <version> <user id> <file>...");
                return;
            }

            PProConnect.PProConnect connect = new PProConnect.PProConnect(args[0], args[1]);
            Console.WriteLine("Ping: " + connect.TestPing());
            if (!connect.UserAuthenticate(args[2]))
            {
                Console.WriteLine("User " + args[2] + " was refused.");
                return;
            }
            connect.GetSettings();

            DocumentData documents = new DocumentData();
            for (int i = 3; i < args.Length; i++)
            {
                // Sequence numbers count from 1: args[3] gets 3 - 2 = 1 and args[4] gets 2. The
                // file name without its extension goes in as the first field.
                documents.AddDocument(Path.GetFileNameWithoutExtension(args[i]), i - 2, "", "False",
                                      Convert.ToBase64String(File.ReadAllBytes(args[i])));
            }

            bool bSent = connect.SendDocumentData(documents, iPercentage => Console.WriteLine(iPercentage + "%"));
            Console.WriteLine(bSent ? "Upload succeeded." : "Upload failed.");
        }
    }
}
