/*
 * Reads a PIP text file into a new PipeArgs: a fixed run of global settings, then one block of
 * channel settings repeated NumChanArgs times. Values are positional, so GetArgs must call Line in
 * exactly the file's field order, and each call consumes the next meaningful line. Line skips
 * blank and comment-only lines and strips trailing ';' comments. Time_T2DateTime turns a seconds
 * count read from the file into a UTC DateTime.
 */
using EVRALIX.ZALSAVIO.EthernetDem.EdemProductDef;
using System;
using System.IO;

namespace EVRALIX.ZALSAVIO.EthernetDem.EDemSignalProcessor
{
    public class PipFile
    {
        /// <summary>
        /// Loops until it has a non-empty value, so blank lines, whitespace-only lines and lines
        /// holding only a ';' comment all become empty and are skipped. Reaching end of stream
        /// before a value throws. Example: "  250 ; latency" becomes "250".
        /// </summary>
        public static string Line(StreamReader stream)
        {
            string aString = null;

            while (string.IsNullOrEmpty(aString))
            {
                if (stream.EndOfStream)
                {
                    throw new Exception("insufficient data in PIP file");
                }

                aString = stream.ReadLine();

                if (string.IsNullOrEmpty(aString)) continue;

                if (aString.Contains(";"))
                {
                    // Cuts the first semicolon and everything after it, leaving only the value
                    // part.
                    aString = aString.Remove(aString.IndexOf(';'));
                }

                aString = aString.Trim();
            }

            return aString;
        }

        public static DateTime Time_T2DateTime(uint time)
        {
            // Multiplying by 10,000,000 turns seconds into 100-nanosecond ticks, and the constant
            // is the tick count between the FILETIME epoch and the Unix epoch. The long literal
            // keeps the product from overflowing. Example: time 60 gives 600,000,000 ticks, one
            // minute past the Unix epoch.
            long fileTimeUtc = 10000000L * time + 116444736000000000L;
            return DateTime.FromFileTimeUtc(fileTimeUtc);
        }
        /// <summary>
        /// Any value that does not parse or fit its type makes a Convert call throw. The exception
        /// leaves the using block, which disposes the reader, and reading stops at that field.
        /// </summary>
        public static void GetArgs(string pszPipFile, out PipeArgs pipeArgs)
        {
            pipeArgs = new PipeArgs();
            StreamReader stream;
            using (stream = new StreamReader(pszPipFile))
            {
                string ignore;
                // The first meaningful line is read only to move past it, so the next value lands
                // in MaxLatencyMsec.
                ignore = Line(stream);

                pipeArgs.MaxLatencyMsec         = Convert.ToUInt32(Line(stream));
                pipeArgs.NomLatencyMsec         = Convert.ToUInt32(Line(stream));
                // Any nonzero integer counts as true. A value like "1.0" does not parse as UInt32
                // and throws.
                pipeArgs.Continuous             = Convert.ToUInt32(Line(stream)) != 0;
                pipeArgs.SegmentLength          = Convert.ToUInt32(Line(stream));
                pipeArgs.StartTime              = Time_T2DateTime(Convert.ToUInt32(Line(stream)));
                // Convert.ToSingle parses with the current culture, so the decimal separator in
                // the file must match it.
                pipeArgs.MeanSec                = Convert.ToSingle(Line(stream));
                pipeArgs.IncludePulseTime       = Convert.ToUInt32(Line(stream)) != 0;
                pipeArgs.MaxPulseSec            = Convert.ToSingle(Line(stream));

                string mixedMode = Line(stream);

                pipeArgs.PeriodBased            = Convert.ToUInt32(Line(stream))!=0;
                pipeArgs.NumOfMulti             = Convert.ToByte(Line(stream));
                pipeArgs.PrependSync            = Convert.ToUInt32(Line(stream)) != 0;
                pipeArgs.MaxSync                = Convert.ToSingle(Line(stream));
                pipeArgs.MaxPulseWidthPeriodSec = Convert.ToSingle(Line(stream));

                string extraNumberReservedOne = Line(stream); 

                string gpsPpsPolarity = Line(stream); 

                string EDemSamplingRate = Line(stream);

                pipeArgs.DumpFlags              = Convert.ToUInt16(Line(stream));

                string extraNumberReserved2 = Line(stream);

                // Stored as a byte, so a count above 255 throws here, before any channel block is
                // read.
                pipeArgs.NumChanArgs = Convert.ToByte(Line(stream));

                pipeArgs.EncodedID              = Convert.ToUInt32(Line(stream));

                pipeArgs.ShortSync              = Convert.ToSingle(Line(stream));

                pipeArgs.LongSync = Convert.ToSingle(Line(stream));

                pipeArgs.NumSegments = Convert.ToInt32(Line(stream));

                // This code allows for zero number of Chan Args specified.
                if (pipeArgs.NumChanArgs > 0)
                {
                    pipeArgs.ChanArgs = new ChanArgs[pipeArgs.NumChanArgs];
                    for (int chanArgCount = 0; chanArgCount < pipeArgs.NumChanArgs; chanArgCount++)
                    {
                        pipeArgs.ChanArgs[chanArgCount] = new ChanArgs();

                        string extraNumberReserved3 = Line(stream);

                        pipeArgs.ChanArgs[chanArgCount].DataIndex =Convert.ToByte(Line(stream));

                        // Codes 0, 1 and 2 map to Provide, Aver and Learn. Any other number is
                        // consumed but leaves MeanDisposition as the ChanArgs constructor set it.
                        switch (Convert.ToUInt32(Line(stream))) //sets pipeArgs.ChanArgs[chanArgCount].MeanDisposition
                        {
                            case 0:
                                pipeArgs.ChanArgs[chanArgCount].MeanDisposition = MeanMethodEnum.Provide;
                                break;
                            case 1:
                                pipeArgs.ChanArgs[chanArgCount].MeanDisposition = MeanMethodEnum.Aver;
                                break;
                            case 2:
                                pipeArgs.ChanArgs[chanArgCount].MeanDisposition = MeanMethodEnum.Learn;
                                break;
                        }
                        pipeArgs.ChanArgs[chanArgCount].SamplingRate = Convert.ToUInt16(Line(stream));
                        // The Int16 value is cast straight to the enum, so it is stored as-is.
                        pipeArgs.ChanArgs[chanArgCount].UnitType         = (UnitType)Convert.ToInt16(Line(stream));
                        // Ten conversion values follow in file order and fill indices 0 to 9.
                        pipeArgs.ChanArgs[chanArgCount].UnitConvertVariable[0]  = Convert.ToSingle(Line(stream));
                        pipeArgs.ChanArgs[chanArgCount].UnitConvertVariable[1]  = Convert.ToSingle(Line(stream));
                        pipeArgs.ChanArgs[chanArgCount].UnitConvertVariable[2]  = Convert.ToSingle(Line(stream));
                        pipeArgs.ChanArgs[chanArgCount].UnitConvertVariable[3]  = Convert.ToSingle(Line(stream));
                        pipeArgs.ChanArgs[chanArgCount].UnitConvertVariable[4]  = Convert.ToSingle(Line(stream));
                        pipeArgs.ChanArgs[chanArgCount].UnitConvertVariable[5]  = Convert.ToSingle(Line(stream));
                        pipeArgs.ChanArgs[chanArgCount].UnitConvertVariable[6]  = Convert.ToSingle(Line(stream));
                        pipeArgs.ChanArgs[chanArgCount].UnitConvertVariable[7]  = Convert.ToSingle(Line(stream));
                        pipeArgs.ChanArgs[chanArgCount].UnitConvertVariable[8]  = Convert.ToSingle(Line(stream));
                        pipeArgs.ChanArgs[chanArgCount].UnitConvertVariable[9]  = Convert.ToSingle(Line(stream));
                        pipeArgs.ChanArgs[chanArgCount].FilterCutoff            = Convert.ToSingle(Line(stream));
                        pipeArgs.ChanArgs[chanArgCount].FilterOrder             = Convert.ToByte(Line(stream));
                        pipeArgs.ChanArgs[chanArgCount].Differential            = Convert.ToUInt32(Line(stream)) != 0;
                        pipeArgs.ChanArgs[chanArgCount].LearnSec                = Convert.ToSingle(Line(stream));
                        // Unlike the other fractional fields, this one is parsed as a double.
                        pipeArgs.ChanArgs[chanArgCount].FilterShift             = Convert.ToDouble(Line(stream));
                    }
                }

                 stream.Close();
            }
        }
    }
}
