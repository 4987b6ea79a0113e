/*
 * Static helpers build and take apart slash-separated paths purely as strings, without touching
 * the file system; for example "maps/level.dat" with "bin" becomes "maps/level.bin".
 */
using System;
using System.Linq;

namespace PSSCommon
{
    public class FileUtils
    {
        public static string GetResourcePath(string filename, string extension)
        {
            return "/Application/" + filename + "." + extension;
        }

        public static string GetDirectoryName(string filename)
        {
            if (filename.Contains("/"))
            {
                return filename.Substring(0, filename.LastIndexOf('/'));
            }
            else
            {
                return "";
            }
        }

        public static string ChangeExtension(string filename, string new_extension)
        {
            // The old extension is cut only when the last dot falls after the last slash, so
            // "a.b/c" keeps its dot; with neither character both indices are -1 and nothing is
            // cut.
            if (filename.LastIndexOf('.') > filename.LastIndexOf('/'))
            {
                filename = filename.Substring(0, filename.LastIndexOf('.'));
            }

            if (new_extension.Length > 0)
            {
                return filename + "." + new_extension;
            }
            else
            {
                return filename;
            }
        }
    }
}
