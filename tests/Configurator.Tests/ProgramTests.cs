using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SolveMex.Tests
{
    /// <summary>
    /// Runs the built configurator as a child process against the module stand-in, linked as
    /// COM7 in a fresh folder for each test.
    /// </summary>
    public sealed class ProgramTests : IDisposable
    {

        const uint KnownNodeType = 268435713u;

        /// <summary>
        /// xUnit creates a new instance of the class for each test case, so each test gets its own
        /// folder and its own COM7 link.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory().FullName;

        /// <summary>
        /// Starts the stand-in on COM7 in this test's folder.
        /// </summary>
        Module Start(uint nodeType = KnownNodeType, byte major = 1, byte minor = 2, byte patch = 5)
        {

            return new Module(Path.Combine(folder, "COM7"), nodeType, new byte[] { major, minor, patch }, "SN42");

        }

        /// <summary>
        /// Runs Configurator.dll in this test's folder and returns its exit code and output lines.
        /// </summary>
        int Run(out string[] lines, params string[] args)
        {

            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            // Places the COM7 link created by Start in the configurator's working directory.
            info.WorkingDirectory = folder;
            info.RedirectStandardOutput = true;
            // Configurator.dll is expected to sit beside the test assembly in its output folder.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Configurator.dll"));

            foreach (string argument in args)
            {

                info.ArgumentList.Add(argument);

            }

            using (Process process = Process.Start(info))
            {

                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe. Assert.Contains on the resulting array then compares whole lines exactly.
                lines = process.StandardOutput.ReadToEnd().Split('\n');
                process.WaitForExit();

                return process.ExitCode;

            }

        }

        /// <summary>
        /// Removes this test's folder.
        /// </summary>
        public void Dispose()
        {

            // Recursive, because the folder may still hold files after the test.
            Directory.Delete(folder, true);

        }

        [Fact]
        public void ViewShowsDeviceAndEachChannelAsTheMaskSays()
        {

            using (Module module = Start())
            {

                // Entries 0 to 23 are set. The assertions below expect this to cover channel 1
                // fully, channel 5 in part, and channel 6 not at all.
                for (int j = 0; j <= 23; j++)
                {

                    module.Mask[j] = 1;

                }

                Assert.Equal(0, Run(out string[] lines, "--com=7", "--blocked-channels=view"));
                Assert.StartsWith("Device found on port COM7: ", lines[0]);
                // Requires some device name after the prefix, whatever its text.
                Assert.True(lines[0].Length > "Device found on port COM7: ".Length);
                Assert.Contains("Firmware version: 1.2.5", lines);
                Assert.Contains("Serial number: SN42", lines);
                Assert.Contains("Getting blocked channels... Ok!", lines);
                Assert.Contains("Channel 1: Blocked", lines);
                Assert.Contains("Channel 5: Partially blocked", lines);
                Assert.Contains("Channel 6: Unblocked", lines);
                Assert.Contains("Channel 13: Unblocked", lines);

            }

        }

        [Fact]
        public void ViewExaminesTheLastEntryOfAChannelsWindow()
        {

            using (Module module = Start())
            {

                // Index 83 is the last mask entry and falls only in channel 13's window, so every
                // other channel must read as unblocked.
                module.Mask[83] = 1;

                Assert.Equal(0, Run(out string[] lines, "--com=7", "--blocked-channels=view"));
                Assert.Contains("Channel 13: Partially blocked", lines);

                for (int i = 1; i <= 12; i++)
                {

                    Assert.Contains("Channel " + i + ": Unblocked", lines);

                }

            }

        }

        [Fact]
        public void BlockingAListSetsExactlyTheirWindows()
        {

            using (Module module = Start())
            {

                Assert.Equal(0, Run(out string[] lines, "--com=7", "--blocked-channels=1,13"));
                Assert.Contains("Blocking channels: 1 & 13Ok!", lines);

                for (int j = 0; j < 84; j++)
                {

                    // Channel 1's window is entries 0 to 23 and channel 13's is 61 to 83. For
                    // example, j = 24 through 60 must stay 0.
                    Assert.Equal(j <= 23 || j >= 61 ? 1 : 0, module.Mask[j]);

                }

            }

        }

        [Fact]
        public void NoneClearsTheMask()
        {

            using (Module module = Start())
            {

                // Setting the first and last entries makes a clear of the whole mask visible.
                module.Mask[0] = 1;
                module.Mask[83] = 1;

                Assert.Equal(0, Run(out string[] lines, "--com=7", "--blocked-channels=none"));
                Assert.Contains("Blocking channels: Ok!", lines);
                Assert.All(module.Mask, entry => Assert.Equal(0, entry));

            }

        }

        [Fact]
        public void OutputPowerSetsTheLevel()
        {

            using (Module module = Start())
            {

                Assert.Equal(0, Run(out string[] lines, "--com=7", "--p-out=low"));
                Assert.Contains("Setting output power to 'low'... Ok!", lines);
                Assert.Equal(1, module.PowerLevel);

            }

        }

        [Theory]
        [InlineData("pin")]
        [InlineData("button")]
        public void FlexModeSetsTheMode(string mode)
        {

            using (Module module = Start())
            {

                Assert.Equal(0, Run(out string[] lines, "--com=7", "--flex-mode=" + mode));
                Assert.Contains("Setting flex configuration mode to '" + mode + "'... Ok!", lines);
                Assert.Equal(mode, module.FlexMode);

            }

        }

        [Fact]
        public void WrongParametersPrintTheUsage()
        {

            Assert.Equal(1, Run(out string[] lines, "--com=7"));
            Assert.Equal("Wrong number of parameters.", lines[0]);
            Assert.StartsWith("Usage: Configurator.exe", lines[1]);

            Assert.Equal(1, Run(out lines, "--p-out=low", "--flex-mode=pin"));
            Assert.Equal("Invalid parameters.", lines[0]);
            Assert.StartsWith("Usage: Configurator.exe", lines[1]);

        }

        [Theory]
        [InlineData("--blocked-channels=1,14", "1,14")]
        [InlineData("--blocked-channels=x", "x")]
        [InlineData("--p-out=max", "max")]
        [InlineData("--flex-mode=x", "x")]
        public void InvalidArgumentsSetNothing(string argument, string data)
        {

            using (Module module = Start())
            {

                Assert.Equal(1, Run(out string[] lines, "--com=7", argument));
                Assert.Equal("Invalid argument " + data + ".", lines[0]);
                Assert.All(module.Mask, entry => Assert.Equal(0, entry));
                Assert.Equal(-1, module.PowerLevel);
                Assert.Null(module.FlexMode);

            }

        }

        [Theory]
        [InlineData(1u, 1, "Unknown device (1) connected on port COM7.")]
        [InlineData(KnownNodeType, 255, "No firmware found on device on port COM7.")]
        public void UnusableDeviceSetsNothing(uint nodeType, byte version, string message)
        {

            // One value fills major, minor and patch. With 255 the firmware reads as 255.255.255,
            // which the expected message treats as no firmware.
            using (Module module = Start(nodeType, version, version, version))
            {

                Assert.Equal(1, Run(out string[] lines, "--com=7", "--p-out=low"));
                Assert.Equal(message, lines[0]);
                Assert.Equal(-1, module.PowerLevel);

            }

        }

        [Fact]
        public void NoDeviceIsAReadError()
        {

            Assert.Equal(1, Run(out string[] lines, "--com=7", "--p-out=low"));
            Assert.Equal("Error when reading from port COM7.", lines[0]);

        }

    }
}
