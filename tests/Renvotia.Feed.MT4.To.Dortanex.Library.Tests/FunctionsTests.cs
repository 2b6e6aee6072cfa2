/*
 * These xUnit tests cover the bridge's Functions: clock and version text written into
 * StringBuilder outputs, the arithmetic and echo helpers, and the shared-memory quote feed. The
 * feed tests read each block directly as a file under /dev/shm, named by a prefix plus the symbol.
 * They expect the bid as a double at offset 0 and the ask at offset 8. Each feed test uses fresh
 * GUID-based symbols and deletes the blocks it checks.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Renvotia.Feed.MT4.To.Dortanex.Library
{
    public class FunctionsTests
    {
        [Fact]
        public void TimeStampAndTickCountAreNow()
        {
            StringBuilder timeStamp = new StringBuilder();
            StringBuilder tickCount = new StringBuilder();
            Functions.GetTimeStampFromBridge(timeStamp);
            Functions.GetTickCountFromBridge(tickCount);

            Assert.Matches(new Regex(@"^\d\d:\d\d:\d\d\.\d\d\d$"), timeStamp.ToString());
            // The tick count must be DateTime ticks, in 100 ns units, taken at most one second
            // before this check. Reading DateTime.Now after the call keeps the difference from
            // being negative.
            Assert.InRange(DateTime.Now.Ticks - long.Parse(tickCount.ToString()), 0, TimeSpan.TicksPerSecond);
        }

        [Fact]
        public void VersionInItsFourForms()
        {
            Version version = typeof(Functions).Assembly.GetName().Version;
            StringBuilder major = new StringBuilder();
            StringBuilder minor = new StringBuilder();
            StringBuilder build = new StringBuilder();
            StringBuilder revision = new StringBuilder();
            Functions.GetVersionFromBridgeMajor(major);
            Functions.GetVersionFromBridgeMinor(minor);
            Functions.GetVersionFromBridgeBuild(build);
            Functions.GetVersionFromBridgeRevision(revision);

            Assert.Equal(version.ToString(1), major.ToString());
            Assert.Equal(version.ToString(2), minor.ToString());
            Assert.Equal(version.ToString(3), build.ToString());
            Assert.Equal(version.ToString(4), revision.ToString());
        }

        [Fact]
        public void AddIntAndAddDouble()
        {
            Assert.Equal(5, Functions.AddInt(2, 3));
            Assert.Equal(3.75, Functions.AddDouble(1.5, 2.25));
        }

        [Fact]
        public void TestAndSayEcho()
        {
            StringBuilder test = new StringBuilder();
            StringBuilder echo = new StringBuilder();
            Functions.Test(test);
            Functions.SayEcho("hello", echo);

            Assert.Equal("The quick brown fox jumps over the lazy dog.", test.ToString());
            Assert.Equal("hello", echo.ToString());
        }

        [Fact]
        public void WriteToMemoryLeavesBidAndAskInTheBlock()
        {
            string symbol = NewSymbol();
            Functions.CreateMemory(symbol);

            Functions.WriteToMemory(symbol, 1.1012, 1.1014);
            Assert.Equal(new[] { 1.1012, 1.1014 }, Quote(symbol));
            Functions.WriteToMemory(symbol, 1.1013, 1.1016);
            Assert.Equal(new[] { 1.1013, 1.1016 }, Quote(symbol));
            File.Delete(Block(symbol));
        }

        [Fact]
        public void FeedWritesOnlyNewQuotesOfCreatedSymbols()
        {
            string symbol = NewSymbol();
            Functions.CreateMemory(symbol);
            Functions.WriteToMemory(symbol, 1.1012, 1.1014);
            // The block is zeroed outside the writer, and then the same quote is written again.
            // The block staying zero shows that a repeated, unchanged quote is not rewritten.
            File.WriteAllBytes(Block(symbol), new byte[16]);
            Functions.WriteToMemory(symbol, 1.1012, 1.1014);
            Assert.Equal(new[] { 0.0, 0.0 }, Quote(symbol));
            File.Delete(Block(symbol));

            // A symbol never passed to CreateMemory must get no block from WriteToMemory.
            string never = NewSymbol();
            Functions.WriteToMemory(never, 1.1012, 1.1014);
            Assert.False(File.Exists(Block(never)));

            // An empty symbol must get no block, even after CreateMemory.
            Functions.CreateMemory("");
            Functions.WriteToMemory("", 1.1012, 1.1014);
            Assert.False(File.Exists(Block("")));
        }

        static string NewSymbol()
        {
            return "T" + Guid.NewGuid().ToString("N");
        }

        static string Block(string symbol)
        {
            return "/dev/shm/rtDortanexF1_" + symbol;
        }

        static double[] Quote(string symbol)
        {
            byte[] block = File.ReadAllBytes(Block(symbol));
            // Two doubles are read in the machine's byte order: the bid from bytes 0–7 and the ask
            // from bytes 8–15.
            return new[] { BitConverter.ToDouble(block, 0), BitConverter.ToDouble(block, 8) };
        }
    }
}
