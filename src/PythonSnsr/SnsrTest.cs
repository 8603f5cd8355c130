/*
 * Converts a sensor recording into one mseed file per acceleration axis by passing each channel's
 * samples to a native converter. Main checks the input file and prepares the output folder, asking
 * before it replaces an existing one. Dump then reads blocks one at a time from SnsrFileReader and
 * prints a banner for each. DetailDump takes the device serial number from each block's metadata
 * and sends every AccelX, AccelY or AccelZ channel to CreateSnsrBlock. The output folder is
 * created before Dump runs, so the converter always has a directory to write into.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Sensr.Utils;

namespace SnsrTest
{
    class SnsrTest
    {
        /// <summary>
        /// Entry point in Converter.dll, called with the Cdecl convention; the C# strings are
        /// marshalled as ANSI by default. DataCount is passed alongside Data so the native side
        /// knows how many samples the array holds.
        /// </summary>
        [DllImport("Converter.dll", EntryPoint = "CreateSnsrBlock", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CreateSnsrBlock(string DeviceName, string MseedFileName, string MseedFolder, string Name, double Samplerate, int DataCount, string timeStamp, int Channel, double[] Data);

        /// <summary>
        /// Expects args[0] as the input sensor file and args[1] as the output folder; with fewer
        /// than two arguments the indexing throws before any check runs.
        /// </summary>
        static void Main(string[] args)
        {

            string snsrFile = args[0];

            // Output folder name
            string mseedFolder = args[1];

            // Parameter validation
            if (!File.Exists(snsrFile))
            {
                Console.WriteLine("File {0} does not exist. Please run program again.", snsrFile);
                Console.WriteLine("Program is now exiting.");
                // Exits with code -1 so a calling script can tell that no conversion happened.
                System.Environment.Exit(-1);
            }
            
            // Replacing directory if it exists
            if (Directory.Exists(mseedFolder))
            {
                Console.WriteLine("Directory {0} already exists. Would you like to replace it? (y/n)", mseedFolder);
                string answer = Console.ReadLine();

                // Only an exact lowercase "y" replaces the folder; "Y", "yes" or an empty line all
                // lead to the exit branch.
                if (answer == "y") 
                {
                    // The recursive delete clears files from an earlier run, and the folder is
                    // then recreated empty so the converter has a place to write.
                    Directory.Delete(mseedFolder, true);
                    Directory.CreateDirectory(mseedFolder);
                    Dump(snsrFile, mseedFolder);
                }
                else
                {
                    Console.WriteLine("Program is now exiting.");
                    System.Environment.Exit(-1);
                }
            }
            else
            {
                // Dump the information to a file
                Directory.CreateDirectory(mseedFolder);
                Dump(snsrFile, mseedFolder);
            }
        }

        private static void Dump(string SnsrFileName, string MseedFolder)
        {
            // Iterate through file
            SnsrFileReader sfr = new SnsrFileReader();
            // The reader is opened before the try block, so Close in the finally only runs once
            // Open has succeeded.
            sfr.Open(SnsrFileName);

            try
            {
                // Block counter for the banner, starting at 1.
                int bIndex = 1;
                SnsrBlock block = sfr.ReadBlock();
                // ReadBlock returns null once no blocks remain, which ends the loop.
                while (block != null)
                {
                    Console.WriteLine("********************************************************************************");
                    Console.WriteLine("** SnsrBlock({0})", bIndex++);
                    Console.WriteLine("********************************************************************************");

                    Console.WriteLine("{0}\n", DetailDump(block, MseedFolder));

                    block = sfr.ReadBlock();
                }
            }
            finally
            {
                sfr.Close();
            }
        }

        private static string DetailDump(SnsrBlock block, string MseedFolder)
        {
            StringBuilder sb = new StringBuilder();
            // Stays empty if the metadata has no "Device.SerialNumber" entry; if the key appears
            // more than once, the last value is used.
            string SerialNum = "";

            foreach (KeyValuePair<string, string> kvp in block.MetaData)
            {
                if (kvp.Key.Equals("Device.SerialNumber"))
                {
                    SerialNum = kvp.Value;
                }
            }

            // Counts only converted channels and restarts at 1 for each block, so channels Temp,
            // AccelX, AccelZ give AccelX index 1 and AccelZ index 2.
            int ChannelInd = 1;

            foreach (SnsrChannel channel in block.Channels)
            {
                // A - X mseed datasets
                if (channel.Name.Equals("AccelX"))
                {
                    // Data file name
                    string mseedFileName = Path.Combine(MseedFolder, Path.GetFileName(MseedFolder) + "_AccelX.mseed");

                    // Convert variable
                    double[] data = new double[channel.Data.Count];

                    // Copy list into vector
                    for (int i = 0; i < channel.Data.Count; i++)
                    {
                        // The sample list is copied into a plain double array because that is the
                        // form the native call takes; the file is named after the folder's last
                        // segment, so folder "out/run1" gives "out/run1/run1_AccelX.mseed".
                        data[i] = channel.Data[i];
                    }

                    // Call CreateSnsrBlock including sensor number, filename, and directory
                    CreateSnsrBlock(SerialNum, mseedFileName, MseedFolder, channel.Name, channel.SampleRate, channel.Data.Count, channel.TimeStamp.ToString("MM/dd/yyyy HH:mm:ss.ffffff", CultureInfo.InvariantCulture), ChannelInd++, data);
                }
                // A - Y mseed datasets
                else if (channel.Name.Equals("AccelY"))
                {
                    // Data file name
                    string mseedFileName = Path.Combine(MseedFolder, Path.GetFileName(MseedFolder) + "_AccelY.mseed");

                    // Convert variable
                    double[] data = new double[channel.Data.Count];

                    // Copy list into vector
                    for (int i = 0; i < channel.Data.Count; i++)
                    {
                        // The timestamp is formatted with six fractional digits and the invariant
                        // culture, e.g. "03/05/2021 14:02:07.123456", regardless of the machine's
                        // locale.
                        data[i] = channel.Data[i];
                    }

                    // Call CreateSnsrBlock including sensor number, filename, and directory
                    CreateSnsrBlock(SerialNum, mseedFileName, MseedFolder, channel.Name, channel.SampleRate, channel.Data.Count, channel.TimeStamp.ToString("MM/dd/yyyy HH:mm:ss.ffffff", CultureInfo.InvariantCulture), ChannelInd++, data);
                }
                // A - Z mseed datasets
                else if (channel.Name.Equals("AccelZ"))
                {
                    // Data file name
                    string mseedFileName = Path.Combine(MseedFolder, Path.GetFileName(MseedFolder) + "_AccelZ.mseed");

                    // Convert variable
                    double[] data = new double[channel.Data.Count];

                    // Copy list into vector
                    for (int i = 0; i < channel.Data.Count; i++)
                    {
                        // Channel names are matched case-sensitively, so channels with any other
                        // name are skipped and do not use up a channel index.
                        data[i] = channel.Data[i];
                    }

                    // Call CreateSnsrBlock including sensor number, filename, and directory
                    CreateSnsrBlock(SerialNum, mseedFileName, MseedFolder, channel.Name, channel.SampleRate, channel.Data.Count, channel.TimeStamp.ToString("MM/dd/yyyy HH:mm:ss.ffffff", CultureInfo.InvariantCulture), ChannelInd++, data);
                }

            }
            return sb.ToString();
        }
    }
}
