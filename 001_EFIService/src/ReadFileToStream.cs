/*
 * Start reads a whole text file and writes it as one string through the given StreamString; the
 * constructor only stores the two arguments.
 */
using System.IO;

namespace EFIService
{
    public class ReadFileToStream
    {
        private string fn;
        private StreamString ss;

        public ReadFileToStream(StreamString str, string filename)
        {
            fn = filename;
            ss = str;
        }

        public void Start()
        {
            string contents = System.IO.File.ReadAllText(fn);
            ss.WriteString(contents);
        }
    }
}
