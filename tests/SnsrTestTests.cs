/*
 * Tests the SnsrTest converter end to end: the constructor writes a two-block recording into a
 * fresh temporary folder, each test runs the built program on it through Run, and the checks read
 * back the output file names and the miniSEED records. Run stores the child's console output in a
 * field, so a test must call Run before it inspects that output. Dispose deletes the folder and
 * everything the program wrote there.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SnsrTest.Tests
{
    // Runs the built SnsrTest as a user does: a child process in a temporary working folder, with an absolute output folder and German dates
    public class SnsrTestTests : IDisposable
    {
        private const string AccelFiles = "out_AccelX.mseed,out_AccelY.mseed,out_AccelZ.mseed";
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private string output;

        // rec.snsr: two blocks of AccelX, AccelY, AccelZ and Temperature; channel c of block b holds b.5, c, -b.25
        public SnsrTestTests()
        {
            string text = "";
            for (int b = 0; b < 2; b++)
            {
                text += "BLOCK\nDevice.SerialNumber=SN042\n";
                for (int c = 0; c < 4; c++)
                {
                    // Block b, channel c gets timestamp second b and samples b.5, c, -b.25, so
                    // block 1 of AccelY holds 1.5, 1, -1.25.
                    text += $"CHANNEL {(c < 3 ? "Accel" + "XYZ"[c] : "Temperature")} 100 2024-03-01T12:00:0{b}.250123\n{b}.5 {c} -{b}.25\n";
                }
            }
            File.WriteAllText(Path.Combine(folder, "rec.snsr"), text);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private int Run(string answer, string recording)
        {
            string[] args = { Path.Combine(AppContext.BaseDirectory, "SnsrTest.dll"), recording, Path.Combine(folder, "out") };
            ProcessStartInfo start = new ProcessStartInfo("dotnet", args) { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, Environment = { ["LANG"] = "de_DE.UTF-8" } };
            using Process process = Process.Start(start);
            // Closing standard input after the answer makes any later read by the child see end of
            // input. Reading standard output to the end before WaitForExit keeps a full pipe from
            // stalling both processes.
            process.StandardInput.WriteLine(answer);
            process.StandardInput.Close();
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        private string OutputFiles()
        {
            return string.Join(",", Directory.GetFiles(Path.Combine(folder, "out")).Select(Path.GetFileName).Order());
        }

        private static int U16(byte[] bytes, int at)
        {
            return BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(at));
        }

        // miniSEED 2 records read by their header fields; the start takes blockette 1001's microseconds
        private List<(string Id, int Rate, DateTime Start, double[] Samples)> ReadMseed(string name)
        {
            byte[] file = File.ReadAllBytes(Path.Combine(folder, "out", name));
            var records = new List<(string, int, DateTime, double[])>();
            // Length starts as the whole file, so a record without blockette 1000 ends the loop.
            // Otherwise length becomes 2 to the power of that blockette's record length byte.
            for (int at = 0, length = file.Length; at < file.Length; at += length)
            {
                byte[] r = file[at..];
                // The header start is year, day of year, hour, minute, second and ten-thousandths.
                // The expected 12:00:00.250123 fits as 2501 ten-thousandths plus 23 microseconds
                // taken from blockette 1001.
                DateTime start = new DateTime(U16(r, 20), 1, 1, r[24], r[25], r[26]).AddDays(U16(r, 22) - 1).AddTicks(U16(r, 28) * 1000);
                for (int b = U16(r, 46); b != 0; b = U16(r, b + 2))
                {
                    start = U16(r, b) == 1001 ? start.AddTicks((sbyte)r[b + 5] * 10) : start;
                    length = U16(r, b) == 1000 ? 1 << r[b + 6] : length;
                }
                double[] samples = Enumerable.Range(0, U16(r, 30)).Select(i => BinaryPrimitives.ReadDoubleBigEndian(r.AsSpan(U16(r, 44) + 8 * i))).ToArray();
                // Bytes 8 to 14 hold the station and location codes together, such as SN042 and 01
                // giving SN04201. The rate is the sample rate factor times the multiplier.
                records.Add((Encoding.ASCII.GetString(r, 8, 7), U16(r, 32) * U16(r, 34), start, samples));
            }
            return records;
        }

        [Fact]
        public void MissingInputFileExits()
        {
            Assert.NotEqual(0, Run("", "missing.snsr"));
            Assert.Contains("File missing.snsr does not exist", output);
        }

        [Fact]
        public void ConvertsTheAccelChannelsOfEveryBlock()
        {
            Assert.Equal(0, Run("", "rec.snsr"));
            Assert.Equal(AccelFiles, OutputFiles());
            for (int c = 0; c < 3; c++)
            {
                var records = ReadMseed(AccelFiles.Split(',')[c]);
                // Each file holds one record per block, in block order.
                Assert.Equal(new double[] { 0.5, c, -0.25, 1.5, c, -1.25 }, records.SelectMany(r => r.Samples));
                Assert.Equal(new[] { new DateTime(2024, 3, 1, 12, 0, 0, 250, 123), new DateTime(2024, 3, 1, 12, 0, 1, 250, 123) }, records.Select(r => r.Start));
                Assert.All(records, r => Assert.Equal(("SN0420" + (c + 1), 100), (r.Id, r.Rate)));
            }
        }

        /// <summary>
        /// Answer n keeps the existing folder and its old file and expects exit code 255. Answer y
        /// replaces the folder's contents with the three accel files.
        /// </summary>
        [Theory]
        [InlineData("n", 255, "old")]
        [InlineData("y", 0, AccelFiles)]
        public void AsksBeforeReplacingAnOutputFolder(string answer, int exitCode, string files)
        {
            Directory.CreateDirectory(Path.Combine(folder, "out"));
            File.WriteAllText(Path.Combine(folder, "out", "old"), "");
            Assert.Equal(exitCode, Run(answer, "rec.snsr"));
            Assert.Equal(files, OutputFiles());
        }
    }
}
