/*
 * Expands renderer argument sets into one entry per thread, then builds a command-line argument
 * list for each entry. The expansion runs once in the constructor, and the index lookup and the
 * command list read the same flattened list. As a result, positions in every result count the
 * per-thread copies and not the original sets.
 */
using System;
using System.Collections.Generic;

namespace BGRendererMax.Models
{
    [Serializable]
    public class BgRendererArgsProxy
    {
        /// <summary>
        /// Built once from the constructor input; GetRawList hands out this same list object, so
        /// changes made by a caller are seen here too.
        /// </summary>
        private List<BGRendererArgs> _values;

        public BgRendererArgsProxy(IEnumerable<BGRendererArgs> values)
        {
            _values = FlattenArgsByThread(values);
        }

        public List<BGRendererArgs> GetRawList()
        {
            return _values;
        }

        /// <summary>
        /// An item with threads = 3 is added three times, and all three entries reference that one
        /// object. Items with threads of 1 or less are added once and left unchanged.
        /// </summary>
        List<BGRendererArgs> FlattenArgsByThread(IEnumerable<BGRendererArgs> values)
        {
            var output = new List<BGRendererArgs>();
            foreach (var item in values)
            {
                if (item.threads > 1)
                {
                    // The count is copied before the loop sets item.threads to 1; testing
                    // item.threads in the loop condition would stop after a single copy.
                    var threads = item.threads;
                    for (var j = 0; j < threads; j++)
                    {
                        output.Add(item);
                        // All copies share one object; setting threads here affects every
                        // reference to it.
                        item.threads = 1;
                    }
                }
                else
                {
                    output.Add(item);
                }
            }

            return output;
        }

        /// <summary>
        /// Index 2 means the third per-thread entry, not the third input set; an index past the end
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public string GetAeRenderPathForIndex(int index)
        {
            return _values[index].aepath;
        }
        
        /// <summary>
        /// Each entry becomes a flag followed by its value for every non-null string, and a bare
        /// flag for each true boolean. With project "a.aep", comp "Main" and nothing else set, the
        /// result is ["-project", "a.aep", "-comp", "Main", "-continueOnMissingFootage"].
        /// </summary>
        public List<List<string>> GetCommandsList()
        {
            List<List<string>> result = new List<List<string>>();
            foreach (var item in this._values)
            {
                var commands = new List<string>();
                if (item.project != null)
                {
                    commands.Add("-project");
                    commands.Add(item.project);
                }

                if (item.comp != null)
                {
                    commands.Add("-comp");
                    commands.Add(item.comp);
                }


                if (item.output != null)
                {
                    commands.Add("-output");
                    commands.Add(item.output);
                }

                if (item != null && item.version)
                {
                    commands.Add("-version");
                }

                if (item.v != null)
                {
                    commands.Add("-v");
                    commands.Add(item.v);
                }

                if (item.mem_usage != null)
                {
                    commands.Add("-mem_usage");
                    commands.Add(item.mem_usage);
                }

                if (item.reuse)
                {
                    commands.Add("-reuse");
                }

                if (item.s != null)
                {
                    commands.Add("-s");
                    commands.Add(item.s);
                }

                if (item.e != null)
                {
                    commands.Add("-e");
                    commands.Add(item.e);
                }

                if (item.i != null)
                {
                    commands.Add("-i");
                    commands.Add(item.i);
                }


                if (item.OMtemplate != null)
                {
                    commands.Add("-OMtemplate");
                    commands.Add(item.OMtemplate);
                }

                if (item.RStemplate != null)
                {
                    commands.Add("-RStemplate");
                    commands.Add(item.RStemplate);
                }

                if (item.sound != null)
                {
                    commands.Add("-sound");
                    commands.Add(item.sound);
                }

                if (item.close != null)
                {
                    commands.Add("-close");
                    commands.Add(item.close);
                }

                if (item.mp)
                {
                    commands.Add("-mp");
                }

                // The rqitem value is passed under the -rqindex flag.
                if (item.rqitem != null)
                {
                    commands.Add("-rqindex");
                    commands.Add(item.rqitem);
                }


                // Appended to every entry, whatever else is set.
                commands.Add("-continueOnMissingFootage");
                result.Add(commands);
            }

            return result;
        }
    }
}
