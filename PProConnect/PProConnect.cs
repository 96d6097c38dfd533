/*
 * A COM-callable client that POSTs JSON commands over HTTPS to one configured URL and returns the
 * parsed JSON replies. Every command goes through SendHttpsRequest, which stamps the version and,
 * once a secret is known, a signed user token. A scanning session normally runs UserAuthenticate,
 * which stores the user id and secret, then GetSettings, which loads the batch size and lists.
 * SendDocumentData then takes a batch number from GetNextBatch and sends a DocumentData in
 * saveBatch chunks. sSetsys is raw JSON text that every scanning command appends before its
 * closing brace.
 */
using System;
using System.Net;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;

using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PProConnect
{
    /// <summary>
    /// Dispatch interface, so late-bound COM callers reach SendRequest through IDispatch.
    /// </summary>
    [Guid("FEBE94BD-688F-489D-BD04-341859EE11B5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _PProConnect
    {
        /// <summary>
        /// DispId 1 is the id that IDispatch callers use to invoke this method.
        /// </summary>
        [DispId(1)]
        string SendRequest(string path, string versionNumber, string sJSONRequest);
    }


    /// <summary>
    /// ClassInterfaceType.None makes COM clients see only _PProConnect, and the ProgId lets a
    /// script create the object by name.
    /// </summary>
    [Guid("D867AC3E-E77A-457B-84B9-4B2CD5F34D49")]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    [ProgId("PProConnect.PProConnect")]
    public class PProConnect : _PProConnect
    {
        /// <summary>
        /// Each request opens a new POST to this URL.
        /// </summary>
        public string sLiveconnectURL { get; set; }
        /// <summary>
        /// Replaced on every request, so it only ever holds the most recent one.
        /// </summary>
        private HttpWebRequest lcRequest;
        private bool bDebugMode;
        /// <summary>
        /// Secret from a userAuthenticate reply; while it is null, requests carry no user token.
        /// </summary>
        private string sMCSP;
        /// <summary>
        /// Appended verbatim after a JSON value and before "}", so it must be empty or begin with a
        /// comma and hold valid members, e.g. ",'k':'v'".
        /// </summary>
        private string sSetsys = "";
        private string sVersionNumber = "";

        /// <summary>
        /// Lets a caller turn token signing off even after a secret has arrived.
        /// </summary>
        public bool bMCSPEnabled = true;
        /// <summary>
        /// Stays empty until an authentication succeeds; SendDocumentData refuses to run while it
        /// is empty.
        /// </summary>
        public string sUserId = "";
        public string[] saCompanyIdentifiers = new string[0];

        public string[] saMissingBarcodeSupport;
        public string sBatchImportDirectory = "";
        /// <summary>
        /// Zero until GetSettings loads it; SendDocumentData's zero check also keeps the division
        /// and modulo below from failing.
        /// </summary>
        private int iBatchSize;
        public string sLastResponse = "";
        /// <summary>
        /// Kept across SendDocumentData calls until a send fully succeeds, so a retry reuses the
        /// same batch number.
        /// </summary>
        private string sNextBatchNumber = "";

        
        /// <summary>
        /// COM activation uses this constructor; it sets no URL, so COM callers pass the URL on
        /// each call through SendRequest.
        /// </summary>
        public PProConnect()
        {
        }


        /// <summary>
        /// The OR adds TLS 1.2 to the process-wide protocol set without removing the protocols
        /// already enabled, and it affects every HttpWebRequest in the process.
        /// </summary>
        public PProConnect(string path, string versionNumber)
        {
            //Set TLS to use 1.2
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            sLiveconnectURL = path;
            Console.WriteLine("PProConnect using Liveconnect URL:" + sLiveconnectURL);
            sVersionNumber = versionNumber;
        }

        /// <summary>
        /// Builds a fresh instance per call, so no secret, user id or settings carry over, and the
        /// request goes out without a user token.
        /// </summary>
        public string SendRequest(string path, string versionNumber, string sJSONRequest)
        {
            PProConnect pprocon = new PProConnect(path, versionNumber);
            return pprocon.SendJSON(sJSONRequest);
        }

        public void SetDebugMode()
        {
            bDebugMode = true;
        }

        public void SetSetsys(string setsys)
        {
            sSetsys = setsys;
            Console.WriteLine("PProConnect using setsys:" + sSetsys);
        }

        /// <summary>
        /// JObject.Parse runs before SendHttpsRequest's try block, so input that is not a JSON
        /// object throws to the caller instead of producing an error reply.
        /// </summary>
        public string SendJSON(string sJSONRequest)
        {
            Console.WriteLine(sJSONRequest);
            JObject jsonReceived = SendHttpsRequest(JObject.Parse(sJSONRequest));
            // On failure SendHttpsRequest returns an error object, so the caller gets that error
            // JSON rather than "".
            if(jsonReceived != null)
            {
                return jsonReceived.ToString();
            }
            else
            {
                return "";
            }
           
        }

        /// <summary>
        /// Mutates the caller's JObject by adding "version" and maybe "userToken", writes it as the
        /// body, and parses the reply. Any exception turns into an {"error": message} object.
        /// </summary>
        private JObject SendHttpsRequest(JObject Request)
        {
            try
            {

              
                //Prepair a connection to the liveconnect service
                lcRequest = (HttpWebRequest)WebRequest.Create(sLiveconnectURL);
                lcRequest.ContentType = "application/json";
                lcRequest.Method = "POST";

                //Add the current PPro-connect version number
                Request.Add("version", sVersionNumber);

                //Add PProUserToken
                if(bMCSPEnabled && sMCSP != null)
                {
                    // Fourteen digits from year down to second, UTC; the signature is the SHA-256
                    // hex of this nonce followed by the secret, so the secret itself is never
                    // sent.
                    string nonce = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                    string hashedToken = ComputeSha256Hash(nonce + sMCSP);

                    // JsonConvert.ToString quotes and escapes the user id, while the nonce and hex
                    // hash contain only digits and hex letters and can sit in single quotes.
                    JObject jsonUserToken = JObject.Parse("{'userToken': {'nonce':'" + nonce + "','tokenId':" + JsonConvert.ToString(sUserId) + "," +
                                                                                    "'tokenSig':'" + hashedToken + "'}}");


                    // Merge adds the userToken member alongside the command's own keys.
                    Request.Merge(jsonUserToken);
                }

                //Send off the JSON reuqest.
                if (bDebugMode)
                {
                    Console.WriteLine("Request:" + Request.ToString());
                }
                // Disposing the writer closes the request stream, which has to happen before
                // GetResponse sends the request.
                using (var streamWriter = new StreamWriter(lcRequest.GetRequestStream()))
                {
                    streamWriter.Write(Request.ToString());
                }

                string sURLResponse;


                //Recived the responed.
                using (var streamReader = new StreamReader(lcRequest.GetResponse().GetResponseStream()))
                {
                    // A non-success HTTP status makes GetResponse throw a WebException, which ends
                    // in the catch below.
                    sURLResponse = streamReader.ReadToEnd();
                }

                if (bDebugMode)
                {
                    // Parsed a second time only for the indented debug output.
                    Console.WriteLine("Response:" + JObject.Parse(sURLResponse).ToString());
                }

                sLastResponse = sURLResponse;

                // A reply that is not a JSON object makes Parse throw, which also ends in the
                // error object.
                return JObject.Parse(sURLResponse);
            }
            catch(Exception ex)
            {
                Console.WriteLine("ERROR: Failure to reach liveconnect service!");
                sLastResponse = null;
                // The error object has no "response" key, so callers compare "PASS" against the
                // null they read from it and take the request as failed.
                return JObject.Parse("{ 'error': " + JsonConvert.ToString(ex.Message) + " }");
            }

        }

        /// <summary>
        /// Returns 64 lowercase hex characters, two for each of the 32 hash bytes.
        /// </summary>
        private static string ComputeSha256Hash(string rawData)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                  
                // Convert the input string to a byte array and compute the hash.
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                // Create a new Stringbuilder to collect the bytes
                // and create a string.
                StringBuilder builder = new StringBuilder();

                // Loop through each byte of the hashed data 
                // and format each one as a hexadecimal string.
                for (int i = 0; i < bytes.Length; i++)
                {
                    // "x2" pads to two lowercase digits, e.g. byte 10 becomes "0a", so the string
                    // length is fixed.
                    builder.Append(bytes[i].ToString("x2"));
                }

                // Return the hexadecimal string.
                return builder.ToString();
            }
        }


        public bool TestPing()
        {
            JObject jsonSend = JObject.Parse("{" +
                                                "'command':'ping'," +
                                                 "'appId':'TESTAPP'" +

                                             "}");
            JObject jsonReceived = SendHttpsRequest(jsonSend);

            if(jsonReceived == null)
            {
                return false;
            }

            // The cast gives null when "response" is absent, so an error reply yields false.
            return "PASS".Equals((string)jsonReceived["response"]);
        }

        /// <summary>
        /// The parameter hides the field; the field is set only through this.sUserId once the
        /// server answers AUTH = Y.
        /// </summary>
        public bool UserAuthenticate(string sUserId)
        {
            JObject jsonSend = JObject.Parse("{" +
                                                "'appId':'SCANNING'," +
                                                "'command':'userAuthenticate'," +
                                                "'userId':" + JsonConvert.ToString(sUserId) +
                                                    sSetsys + "}");

            JObject jsonReceived = SendHttpsRequest(jsonSend);
            if (jsonReceived == null)
            {
                return false;
            }

            if (!"PASS".Equals((string)jsonReceived["response"]))
            {
                return false;
            }

            var responseData = jsonReceived["responseData"];

            //MCSP Trigger:
            //1, Is provided from a userAuthenticate requrest
            if(responseData.Value<string>("mcsp") != null)
            {
                sMCSP = responseData.Value<string>("mcsp");
            }

            // Expects responseData to hold AUTH; any value other than "Y" leaves the stored user
            // id unchanged and returns false.
            if (responseData.Value<string>("AUTH").Equals("Y"))
            {
                this.sUserId = sUserId;
            }

            return (responseData.Value<string>("AUTH").Equals("Y"));
        }

        public bool GetSettings()
        {
            JObject jsonSend = JObject.Parse("{" +
                                                "'appId':'SCANNING'," +
                                                "'command':'getSettings'" +
                                                    sSetsys + "}");

            JObject jsonReceived = SendHttpsRequest(jsonSend);
            if (!"PASS".Equals((string)jsonReceived["response"]))
            {
                return false;
            }

            var responseData = jsonReceived["responseData"];

            // Sized from the MBCS count and then filled in order; MBCS must be present in the
            // reply.
            saMissingBarcodeSupport = new string[responseData["MBCS"].Count()];
            int i = 0;
            foreach (var MBCS in responseData["MBCS"])
            {
                saMissingBarcodeSupport[i++] = (string)MBCS;
            }



            // Value<string> gives null when BDIR is absent.
            sBatchImportDirectory = responseData.Value<string>("BDIR");


            //How many documents to send per batch.
            iBatchSize = responseData.Value<int>("BSIZ");

            //IDs that can be recognized.
            if (responseData["IDS"] != null)
            {
                // IDS is optional; without it the previous identifiers, at first an empty array,
                // stay in place.
                saCompanyIdentifiers= new string[responseData["IDS"].Count()];
                i = 0;
                foreach (var IDS in responseData["IDS"])
                {
                    saCompanyIdentifiers[i++] = (string)IDS;
                }
            }

      

            return true;
        }

        public string GetNextBatch()
        {

            JObject jsonSend = JObject.Parse("{" +
                                                "'appId':'SCANNING'," +
                                                "'command':'getNextBatch'" +
                                                    sSetsys + "}");

            JObject jsonReceived = SendHttpsRequest(jsonSend);
            if (!"PASS".Equals((string)jsonReceived["response"]))
            {
                // On failure "" is returned, and SendDocumentData stores it, so its next call asks
                // for a batch number again.
                return "";
            }

            var responseData = jsonReceived["responseData"];

            sNextBatchNumber = responseData.Value<string>("BTCH");

            return sNextBatchNumber;
        }

        /// <summary>
        /// Splits the documents into chunks of iBatchSize and sends each as a saveBatch under one
        /// scan batch number. It stops at the first failed chunk, and it needs UserAuthenticate and
        /// GetSettings to have succeeded first.
        /// </summary>
        public bool SendDocumentData(DocumentData ddDocumentData, Action<int> progressUpdateFunction = null)
        {
            //Confirm basic setup is done.
            if (sUserId.Equals(""))
            {
                Console.WriteLine("PProConnection.SendDocumentData() Error: PPro Connection is not authenticated!");
                return false;
            }

            if (iBatchSize == 0)
            {
                Console.WriteLine("PProConnection.SendDocumentData() Error: PPro Connection has not loaded settings!");
                return false;
            }

            //Assign our batch request.
            if (sNextBatchNumber.Equals(""))
            {
                sNextBatchNumber = GetNextBatch();
            }

            //Calculate our batching.
            int iRequestCount = ddDocumentData.DocumentCount / iBatchSize;

            //If we have a partial batch, send off another request.
            if (ddDocumentData.DocumentCount % iBatchSize > 0)
            {
                // E.g. 25 documents with a batch size of 10: 25/10 gives 2, the remainder 5 adds
                // one, so 3 requests.
                iRequestCount++;
            }

            int i = 0;
            // i is declared outside the loop so that after a break it still holds the index of the
            // batch that failed.
            for (; i < iRequestCount; i++)
            {
                //Calculate the number of documents we are transfering.
                int iDocumentCount = ddDocumentData.DocumentCount - i * iBatchSize;

                //Are we sending a full or a partial batch?
                if (iDocumentCount >= iBatchSize)
                {
                    // E.g. the third batch of 25 at size 10 starts with 25 - 2*10 = 5 documents,
                    // which stays 5.
                    iDocumentCount = iBatchSize;
                }

                //Prepare our JSON data set.
                JArray jaDocumentData = new JArray();
                JArray jaLCFilesToDecode = new JArray();

                for (int j = 0; j < iDocumentCount; j++)
                {
                    // Both arrays are read at the same index, which relies on AddDocument keeping
                    // them in step with DocumentCount.
                    jaDocumentData.Add(ddDocumentData.DocumentMetaData[i * iBatchSize + j]);

                    jaLCFilesToDecode.Add(ddDocumentData.DocumentImageData[(i * iBatchSize) + j]);
                }

                //Report our progress.
                if(progressUpdateFunction != null)
                {
                    //Track the number of documents we've start processing.
                    float fDocumentMarker = i * iBatchSize + iDocumentCount;
                    float fTotalDocumentCount = ddDocumentData.DocumentCount;

                    // Reported before the batch is sent, e.g. batch 1 of 25 at size 10 gives 10/25
                    // = 40%, so 100% appears before the last batch is confirmed.
                    int iPercentage = (int)((fDocumentMarker / fTotalDocumentCount) * 100);
                    progressUpdateFunction(iPercentage);
                }


                //Prepare our JSON batch request data.
                JObject jsonSend = JObject.Parse("{" +
                                                    "'appId':'SCANNING'," +
                                                    "'command':'saveBatch'" +
                                                   
                                                    ",'createOperator':" + JsonConvert.ToString(sUserId) +
                                                    ",'scanningAppVersionNumber':'"+ sVersionNumber +"'" +
                                                    ",'documentData':" + jaDocumentData.ToString() +
                                                    ",'scanBatch':'" + sNextBatchNumber + "'" +
                                                    ",'scanDate':'" + DateTime.Now.ToString("yyyyMMdd") + "'" +
                                                    ",'lcFilesToDecode':" + jaLCFilesToDecode.ToString() +
                                                    sSetsys + "}");


                //If we failed to send off the batch.
                if (!"PASS".Equals((string)SendHttpsRequest(jsonSend)["response"]))
                {
                    // Earlier batches have already been saved under this scan batch number when
                    // the loop stops here.
                    break;
                }

            }

            if (iRequestCount != i)
            {
                // i is zero-based, so i+1 is the one-based number of the batch that failed.
                Console.WriteLine("Save Batch Request Error! Batch Request " + (i+1).ToString() + " for scan batch " + sNextBatchNumber + " failed.");
                return false;
            }

            // Cleared only after every batch passes, so the next call requests a new batch number.
            sNextBatchNumber = "";

            return true;
        }

    }

    /// <summary>
    /// Accumulates documents as two parallel JArrays, metadata and image content, at matching
    /// indexes.
    /// </summary>
    public class DocumentData
    {
        //Arrays for holding documents.
        public JArray DocumentMetaData;
        public JArray DocumentImageData;

        //Track the number of documents we have.
        public int DocumentCount;

        public DocumentData()
        {
            DocumentMetaData = new JArray();
            DocumentImageData = new JArray();
        }

        /// <summary>
        /// Only the exact string "True" maps the override flag to "Y"; any other value, including
        /// "true", gives "N".
        /// </summary>
        public void AddDocument(string BarcodeText,
                                int DocumentSequenceNumber,
                                string DuplexingBarcodeText,
                                string UserManualOverrideFlag,
                                string sBase64EncodedImageData)
        {
            
            JObject metaData = JObject.Parse("" +
                                             "{" +
                                                "'barcodeText':" + JsonConvert.ToString(BarcodeText) + "," +
                                                "'duplexingBarcodeText':" + JsonConvert.ToString(DuplexingBarcodeText) + "," +
                                                "'documentSequenceNumber':'" + DocumentSequenceNumber.ToString() + "'," +
                                                "'userManualOverwriteFlag':'" + (UserManualOverrideFlag.Equals("True") ? "Y" : "N") + "'" +
                                             "}");
            // The image text goes inside single quotes without escaping, which parses because
            // Base64 contains no quote characters.
            JObject imageData = JObject.Parse("" +
                                             "{" +
                                                 "'content':'" + sBase64EncodedImageData + "'" +
                                             "}");

            DocumentMetaData.Add(metaData);
            DocumentImageData.Add(imageData);
            // Counted here so DocumentCount always matches the number of entries in both arrays.
            DocumentCount++;

        }
    }
    
}
