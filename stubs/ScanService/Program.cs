// Stand-in for the scanning service that PProConnect posts to (the real service can't be had here).
// It answers ping, userAuthenticate, getSettings, getNextBatch and saveBatch from service.json, checks
// each userToken against the mcsp secret it gave that user, and writes saved documents under the store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ScanService
{
    public class StubService
    {
        private readonly HttpListener hlListener = new HttpListener();
        private readonly JObject joSettings;
        private readonly string sStore;
        private readonly Dictionary<string, string> dictMCSP = new Dictionary<string, string>();
        private readonly HashSet<string> hsReservedBatches = new HashSet<string>();
        private int iLastBatch;

        public StubService(string sUrl, string sStore)
        {
            this.sStore = sStore;
            joSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "service.json")));

            //Batch numbers go on from the highest batch already in the store.
            Directory.CreateDirectory(sStore);
            iLastBatch = Directory.GetDirectories(sStore).Select(s => int.TryParse(Path.GetFileName(s), out int iBatch) ? iBatch : 0).DefaultIfEmpty(0).Max();

            hlListener.Prefixes.Add(sUrl);
            hlListener.Start();
        }

        public void Run()
        {
            while (true)
            {
                HttpListenerContext context = hlListener.GetContext();
                JObject joAnswer;
                try
                {
                    using (StreamReader reader = new StreamReader(context.Request.InputStream))
                    {
                        joAnswer = Handle(JObject.Parse(reader.ReadToEnd()));
                    }
                }
                catch (Exception ex)
                {
                    joAnswer = Fail(ex.Message);
                }
                Console.WriteLine("ScanService: " + joAnswer["response"] + " " + joAnswer["error"]);

                byte[] baAnswer = Encoding.UTF8.GetBytes(joAnswer.ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(baAnswer, 0, baAnswer.Length);
                context.Response.Close();
            }
        }

        private JObject Handle(JObject joRequest)
        {
            Console.WriteLine("ScanService: " + joRequest["command"]);
            if (joRequest["userToken"] is JObject joToken)
            {
                string sTokenId = (string)joToken["tokenId"];
                if (sTokenId == null || !dictMCSP.ContainsKey(sTokenId)
                    || (string)joToken["tokenSig"] != Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes((string)joToken["nonce"] + dictMCSP[sTokenId]))))
                {
                    return Fail("userToken refused");
                }
            }

            switch ((string)joRequest["command"])
            {
                case "ping":
                    return Pass(new JObject());
                case "userAuthenticate":
                    string sUserId = (string)joRequest["userId"];
                    if (!joSettings["users"].Values<string>().Contains(sUserId))
                    {
                        return Pass(new JObject { ["AUTH"] = "N" });
                    }
                    dictMCSP[sUserId] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                    return Pass(new JObject { ["AUTH"] = "Y", ["mcsp"] = dictMCSP[sUserId] });
                case "getSettings":
                    JObject joSettingsData = (JObject)joSettings.DeepClone();
                    joSettingsData.Remove("users");
                    return Pass(joSettingsData);
                case "getNextBatch":
                    string sBatch = (++iLastBatch).ToString();
                    hsReservedBatches.Add(sBatch);
                    return Pass(new JObject { ["BTCH"] = sBatch });
                case "saveBatch":
                    return SaveBatch(joRequest);
                default:
                    return Fail("Unknown command: " + joRequest["command"]);
            }
        }

        private JObject SaveBatch(JObject joRequest)
        {
            string sBatch = (string)joRequest["scanBatch"];
            JArray jaDocumentData = (JArray)joRequest["documentData"];
            JArray jaFiles = (JArray)joRequest["lcFilesToDecode"];
            if (sBatch == null || !hsReservedBatches.Contains(sBatch))
            {
                return Fail("scanBatch " + sBatch + " was not reserved");
            }
            if (jaDocumentData.Count != jaFiles.Count)
            {
                return Fail("documentData and lcFilesToDecode differ in length");
            }

            //Every content is decoded before anything is written; bad base64 throws and fails the request.
            byte[][] baaContents = jaFiles.Select(jtFile => Convert.FromBase64String((string)jtFile["content"])).ToArray();

            string sFolder = Path.Combine(sStore, sBatch);
            Directory.CreateDirectory(sFolder);
            for (int i = 0; i < baaContents.Length; i++)
            {
                string sSequence = (string)jaDocumentData[i]["documentSequenceNumber"];
                File.WriteAllBytes(Path.Combine(sFolder, sSequence), baaContents[i]);
                File.WriteAllText(Path.Combine(sFolder, sSequence + ".json"), jaDocumentData[i].ToString());
            }
            return Pass(new JObject());
        }

        private static JObject Pass(JObject joResponseData)
        {
            return new JObject { ["response"] = "PASS", ["responseData"] = joResponseData };
        }

        private static JObject Fail(string sError)
        {
            return new JObject { ["response"] = "FAIL", ["error"] = sError };
        }
    }

    class Program
    {
        public static void Main(string[] args)
        {
            string sUrl = "http://127.0.0.1:8080/";
            string sStore = "store";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--url")
                {
                    sUrl = args[i + 1];
                }
                else if (args[i] == "--store")
                {
                    sStore = args[i + 1];
                }
            }

            StubService service = new StubService(sUrl, sStore);
            Console.WriteLine("ScanService stand-in listening on " + sUrl + ", storing documents in " + Path.GetFullPath(sStore));
            service.Run();
        }
    }
}
