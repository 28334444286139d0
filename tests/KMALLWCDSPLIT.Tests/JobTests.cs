/*
 * Runs the KMALL splitter, modifier and ALL splitter end to end on streams built by Datagrams,
 * then checks which bytes reach each output. Each test gets its own folder under the temp path:
 * the constructor creates it and Dispose deletes it with everything in it, so file outputs from
 * one test never reach another. Further tests check that log4net writes to the root file
 * appender's file and that the manual is copied next to the binaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KMALLWCDSPLITGUI;
using log4net.Appender;
using Xunit;

namespace KMALLWCDSPLIT.Tests
{
    public class JobTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public JobTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Opens a.kmall inside a named subfolder, so a test can later check whether that output
        /// was kept or its folder was removed.
        /// </summary>
        private FileStream Create(string folder)
        {
            Directory.CreateDirectory(Path.Combine(dir, folder));
            return new FileStream(Path.Combine(dir, folder, "a.kmall"), FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        [Fact]
        public void DatagramSplitSendsUntickedTypesAndPingsOutsideTheRangeToSplit()
        {
            byte[] skm = Datagrams.Kmall("#SKM", 1, 0), spo = Datagrams.Kmall("#SPO", 1, 0);
            byte[] early = Datagrams.Kmall("#MRZ", 1, 0, ping: 5), inRange = Datagrams.Kmall("#MRZ", 1, 0, ping: 50);
            var master = new MemoryStream();
            var split = new MemoryStream();

            // #SKM is unticked and goes to split. The ping-5 #MRZ falls below PingCountFrom 10 and
            // also goes to split. The ping-50 #MRZ and the ticked #SPO stay in master, and each
            // output keeps the input order.
            new KMALLSplitter().SplitStream(Datagrams.Stream(skm, early, inRange, spo), master, split, new SplitInstructions { MRZ = true, SPO = true, PingCountFrom = 10 });

            Assert.Equal(Datagrams.Join(inRange, spo), master.ToArray());
            Assert.Equal(Datagrams.Join(skm, early), split.ToArray());
        }

        [Fact]
        public void DepthModeSplitWritesEachModeToItsStreamAndDeletesUnusedOnes()
        {
            byte[] spo = Datagrams.Kmall("#SPO", 1, 0), skm = Datagrams.Kmall("#SKM", 1, 0);
            byte[] shallow = Datagrams.Kmall("#MRZ", 1, 0, ping: 1, depthMode: 101);
            // Keyed by depth mode. Only mode 101 gets a ping, so the folder for mode 100 is
            // expected to be gone afterwards.
            var streams = new Dictionary<int, Stream> { { 100, Create("Very Shallow") }, { 101, Create("Shallow") } };
            using (FileStream split = Create("split"))
            {
                // The #SPO read before the ping ends up in the Shallow output with it, while the
                // unticked #SKM goes to split.
                new KMALLSplitter().DepthmodeSplit(Datagrams.Stream(spo, shallow, skm), streams, split, new SplitInstructions { DepthmodeSplit = true, MRZ = true, SPO = true });
            }

            Assert.Equal(Datagrams.Join(spo, shallow), File.ReadAllBytes(Path.Combine(dir, "Shallow", "a.kmall")));
            Assert.False(Directory.Exists(Path.Combine(dir, "Very Shallow")));
            Assert.Equal(skm, File.ReadAllBytes(Path.Combine(dir, "split", "a.kmall")));
        }

        [Fact]
        public void MultiFrequencySplitWritesActivePingsToTheStreamOfTheirKilohertz()
        {
            // 300000 Hz maps to the 300 key. activeModes 1 marks the ping as active, which
            // frequency matching needs.
            byte[] ping = Datagrams.Kmall("#MRZ", 1, 0, ping: 1, frequencyHz: 300000, activeModes: 1);
            var streams = new Dictionary<int, Stream> { { 200, Create("200") }, { 300, Create("300") } };
            using (FileStream split = Create("split"))
            {
                new KMALLSplitter().MultiFrequencySplit(Datagrams.Stream(ping), streams, split, new SplitInstructions { MultiFrequencySplit = true, MRZ = true });
            }

            Assert.Equal(ping, File.ReadAllBytes(Path.Combine(dir, "300", "a.kmall")));
            Assert.False(Directory.Exists(Path.Combine(dir, "200")));
        }

        [Fact]
        public void TimeSyncMovesEveryHeaderByTheMilliseconds()
        {
            byte[] input = Datagrams.Join(Datagrams.Kmall("#SPO", 100, 900000000), Datagrams.Kmall("#MRZ", 100, 200000000, ping: 1));
            Func<int, byte[]> shift = ms =>
            {
                var output = new MemoryStream();
                new KMALLModifier().ModifyTime(Datagrams.Stream(input), output, new SplitInstructions { Timechange = true, TimeToMove = ms });
                return output.ToArray();
            };

            // Adding 2500 ms to 100 s 900000000 ns gives 900 + 2500 = 3400 ms, so the result is
            // 103 s 400000000 ns. In the same way, 100.2 s becomes 102.7 s.
            Assert.Equal(Datagrams.Join(Datagrams.Kmall("#SPO", 103, 400000000), Datagrams.Kmall("#MRZ", 102, 700000000, ping: 1)), shift(2500));
            // A negative shift borrows across seconds: 100.2 s minus 0.7 s is 99 s 500000000 ns.
            Assert.Equal(Datagrams.Join(Datagrams.Kmall("#SPO", 100, 200000000), Datagrams.Kmall("#MRZ", 99, 500000000, ping: 1)), shift(-700));
            Assert.Equal(input, shift(0));
        }

        [Fact]
        public void AllSplitSendsKToSplitPositionAndRuntimeToBothAndOthersToMaster()
        {
            byte[] k = Datagrams.All('k'), installation = Datagrams.All('I'), position = Datagrams.All('P');
            var master = new MemoryStream();
            var split = new MemoryStream();

            // The expected outputs show that 'k' goes only to split, 'I' goes to both outputs, and
            // 'P' goes only to master.
            new ALLSplitter().SplitStream(Datagrams.Stream(k, installation, position), master, split);

            Assert.Equal(Datagrams.Join(installation, position), master.ToArray());
            Assert.Equal(Datagrams.Join(k, installation), split.ToArray());
        }

        [Fact]
        public void ProgramLogsIntoTheFileOfTheRootFileAppender()
        {
            // Loads the program's own log4net settings from its config file copied beside the
            // tests. ModifyTime logs its start line even when the input is empty.
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KMALLWCDSPLITGUI.exe.config")));
            new KMALLModifier().ModifyTime(new MemoryStream(), new MemoryStream(), new SplitInstructions());

            // The appender openLog_Click opens.
            var appender = ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root.Appenders.OfType<FileAppender>().First();
            // FileShare.ReadWrite lets the test read the log while the appender may still have the
            // file open for writing.
            using (var reader = new StreamReader(new FileStream(appender.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("KMALLWCDSPLITGUI.KMALLModifier - Modifying", reader.ReadToEnd());
            }
        }

        [Fact]
        public void ManualLiesBesideTheProgram()
        {
            // Readme.txt must be copied into the output folder together with the program.
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Readme.txt")));
        }
    }
}
