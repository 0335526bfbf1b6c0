/*
 * Turns one line of render log output into a JobActionUpdate, starting from the frame the caller
 * passes in and overwriting Frame, SecFrame, Error and SecTotal only when the line matches. A
 * progress pattern with a four-part counter runs first, then three fixed error substrings, then a
 * progress pattern with a five-digit counter, and last a total-elapsed pattern. Whichever step
 * runs later wins over an earlier one on the same field. All regexes are rebuilt on every call.
 */
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Web;
using System.Linq;
using Microsoft.Extensions.Hosting;
using System;
using System.Text.Json;
using BGRendererMax.Models;
using Serilog;

namespace BGRendererMax
{
    static class AeLineParser
    {
        public static JobActionUpdate  Parse(string line, string frame)
        {
			// Seeding Frame with the caller's value keeps the previous frame when this line holds
			// no progress entry.
			var result = new JobActionUpdate { Frame = frame }; 

//    aerendercore.exe.2.log: PROGRESS:  (Skipping) (1280) : 568
//aerendercore.exe.2.log: PROGRESS:  (Skipping) (1281) : 569
//aerendercore.exe.2.log: PROGRESS: Total Time Elapsed: 5
//aerendercore.exe.2.log: PROGRESS:   (593) : 603
//aerendercore.exe.2.log: PROGRESS:   (594) : 604
//aerendercore.exe.2.log: PROGRESS: Total Time Elapsed: 6
//aerendercore.exe.2.log: PROGRESS:   (597) : 607

// PROGRESS:  (Skipping) (1822) : 583

var regexCurrentFrameNumber = @"PROGRESS:\s\s\(?(Skipping|Ignorando|スキップ|Omitiendo|\u001F@>\?CA:|ÉXÉLÉbÉv)?\s?\d+(;|:)\d+(;|:)\d+(;|:)\d+\s?(verr.\signorato|ignor.|wird\s.bersprungen)?\)?\s\((?<Frame>\d+)\)\s?:\s(?<SecFrame>\d+)";
// Expects "PROGRESS:" plus exactly two whitespace characters, then an optional "(" and skip marker
// and a counter of four numbers split by ':' or ';', then "(Frame) : SecFrame"; for example
// "PROGRESS:  0;00;23;17 (593) : 603" yields Frame "593" and SecFrame "603".
Regex frameRegex = new Regex(regexCurrentFrameNumber);

var timecodeMatches = frameRegex.Matches(line);

            // Each match overwrites the fields, so the last match on the line wins.
            foreach (Match m in timecodeMatches)
            {
                if (!string.IsNullOrEmpty(m.Groups["Frame"].Value))
                {
                    result.Frame = m.Groups["Frame"].Value;
                }
                if (!string.IsNullOrEmpty(m.Groups["SecFrame"].Value))
                {
                    result.SecFrame = m.Groups["SecFrame"].Value;
                }
            }

                // The three error checks are independent, so if a line held more than one
                // substring, the cache message, assigned last, would be kept.
                if(line.Contains("ERROR -1701: AEGetParamPt failed at line"))
            {
                
                result.Error = "This is generic error, not related to BgRenderer Max, please restart After Effects or machine. Error: " + line;
            }

            
                            if(line.Contains("After Effects can't continue: The Common Extensibility Platform (CEP) suite couldn't be loaded. You may need to reinstall."))
            {
                
                result.Error = "After Effects CEP issue detected. Error: " + line;
            }


                if(line.Contains("aecache.tmp' could not be found"))
            {
                
                result.Error = "After Effects cache issue detected. Please check your cache disk free space, or clean After Effects cache manually. Error:  " + line;
            }


            // Same shape as the first pattern, but the counter is exactly five digits, e.g.
            // "PROGRESS:  00593 (593) : 603"; since it runs second, its values replace the first
            // pattern's.
            regexCurrentFrameNumber = @"PROGRESS:\s\s\(?(Skipping|Ignorando|スキップ|Omitiendo|\u001F@>\?CA:|ÉXÉLÉbÉv)?\s?\d{5}\s?(verr.\signorato|ignor.|wird\s.bersprungen)?\)?\s\((?<Frame>\d+)\)\s?:\s(?<SecFrame>\d+)";
           frameRegex = new Regex(regexCurrentFrameNumber);

            var counterMatches = frameRegex.Matches(line);

            foreach (Match m in counterMatches)
            {
                if (!string.IsNullOrEmpty(m.Groups["Frame"].Value))
                {
                    result.Frame = m.Groups["Frame"].Value;
                }
                if (!string.IsNullOrEmpty(m.Groups["SecFrame"].Value))
                {
                    result.SecFrame = m.Groups["SecFrame"].Value;
                }
            }

            // PROGRESS:  Total Time Elapsed: 963

            var regexTotalElapsed = @"PROGRESS:\s\s(Total\sTime\sElapsed|合計経過時間|Bish\.\sRenderz\.|Tiempo\stotal\stransc.|Temps\stotal\s.coul.\s|Tempo\stotale\strascorso|秒|Tempo\stotal\sdecorrido|\u0012A53>\s2@5<5=8\s\?@>H;>|çáåvåoâﬂéûä‘\s):\s(?<SecTotal>\d+)";

            // Accepts one label from a fixed list of alternatives followed by ": " and a number;
            // "PROGRESS:  Total Time Elapsed: 963" sets SecTotal to "963".
            var totalElapsedRegex = new Regex(regexTotalElapsed);
            
            var totalElapsedMatches = totalElapsedRegex.Matches(line);

            foreach (Match m in totalElapsedMatches)
            {
                if (!string.IsNullOrEmpty(m.Groups["SecTotal"].Value))
                {
                    result.SecTotal = m.Groups["SecTotal"].Value;
                }
            }
        
                // Fields no step matched are returned untouched.
                return result;
                
        }

    }
}
