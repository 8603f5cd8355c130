// Stand-in for Sensr.Utils, the SDK of the maker of Sensr devices, which no registry serves.
// It does not know Sensr's own file layout and reads a plain text layout of its own:
//   BLOCK: starts a block
//   Key=Value: a metadata entry of the block
//   CHANNEL <Name> <SampleRate> <TimeStamp>: starts a channel; its samples follow on the next line
// Numbers and times are in the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Sensr.Utils
{
    public class SnsrChannel
    {
        public string Name;
        public double SampleRate;
        public DateTime TimeStamp;
        public List<double> Data = new List<double>();
    }

    public class SnsrBlock
    {
        public Dictionary<string, string> MetaData = new Dictionary<string, string>();
        public List<SnsrChannel> Channels = new List<SnsrChannel>();
    }

    public class SnsrFileReader
    {
        private StreamReader reader;
        private string line;

        public void Open(string path)
        {
            reader = new StreamReader(path);
            line = reader.ReadLine();
        }

        // The next block, or null at the end of the file
        public SnsrBlock ReadBlock()
        {
            while (line != null && line.Trim() != "BLOCK")
            {
                line = reader.ReadLine();
            }
            if (line == null)
            {
                return null;
            }

            SnsrBlock block = new SnsrBlock();
            while ((line = reader.ReadLine()) != null && line.Trim() != "BLOCK")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 4 && words[0] == "CHANNEL")
                {
                    SnsrChannel channel = new SnsrChannel();
                    channel.Name = words[1];
                    channel.SampleRate = double.Parse(words[2], CultureInfo.InvariantCulture);
                    channel.TimeStamp = DateTime.Parse(words[3], CultureInfo.InvariantCulture);
                    foreach (string sample in reader.ReadLine().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        channel.Data.Add(double.Parse(sample, CultureInfo.InvariantCulture));
                    }
                    block.Channels.Add(channel);
                }
                else if (line.Contains('='))
                {
                    int equals = line.IndexOf('=');
                    block.MetaData[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return block;
        }

        public void Close()
        {
            reader.Close();
        }
    }
}
