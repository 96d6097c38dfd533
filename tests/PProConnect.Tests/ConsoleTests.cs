using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PProConnect.Tests
{
    public class ConsoleTests
    {
        // The console's own entry point, as the program is started.
        private static string RunConsole(params string[] args)
        {
            // Console output is captured for the call and restored in finally, even when the
            // program throws, so later tests print normally.
            TextWriter twOut = Console.Out;
            StringWriter swOut = new StringWriter();
            Console.SetOut(swOut);
            try
            {
                Assembly.Load("PProConnectConsole").EntryPoint.Invoke(null, new object[] { args });
            }
            catch (TargetInvocationException ex)
            {
                // Reflection wraps whatever the program throws, so rethrowing the inner exception
                // lets tests assert on the program's own message.
                throw ex.InnerException;
            }
            finally
            {
                Console.SetOut(twOut);
            }
            return swOut.ToString();
        }

        private static string RequestFile(string sJSON)
        {
            string sPath = Path.GetTempFileName();
            File.WriteAllText(sPath, sJSON);
            return sPath;
        }

        [Fact]
        public void SendsRequestFileAndWritesTheAnswerOnOneLine()
        {
            string sUrl = StandIn.Start(out _);
            string sInput = RequestFile("{\n  'appId':'SCANNING',\n  'command':'getNextBatch'\n}\n");
            string sOutput = Path.GetTempFileName();

            RunConsole("--input", sInput, "--lc-url", sUrl, "--version", "1.0", "--output", sOutput);

            string sAnswer = File.ReadAllText(sOutput);
            Assert.DoesNotContain("\n", sAnswer);
            Assert.Equal("PASS", (string)JObject.Parse(sAnswer)["response"]);
            Assert.Equal("1", (string)JObject.Parse(sAnswer)["responseData"]["BTCH"]);
        }

        [Fact]
        public void WithoutOutputPrintsTheAnswerOnStdout()
        {
            string sUrl = StandIn.Start(out _);
            string sInput = RequestFile("{'command':'ping'}");

            string sPrinted = RunConsole("--input", sInput, "--lc-url", sUrl, "--version", "1.0");

            string sLastLine = sPrinted.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Last();
            Assert.Equal("PASS", (string)JObject.Parse(sLastLine)["response"]);
        }

        [Fact]
        public void PrintsUsageWithoutArgumentsAndRefusesMissingOptions()
        {
            Assert.StartsWith("Usage:", RunConsole());

            Exception ex = Assert.Throws<Exception>(() => RunConsole("--input", "request.json", "--version", "1.0", "--output", "response.json"));
            Assert.Equal("Required options not specified", ex.Message);
        }
    }
}
