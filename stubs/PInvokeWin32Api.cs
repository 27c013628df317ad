// Stand-in for the Win32 calls (CreateFile/ReadFile/WriteFile on "file:stream") that read and write a file's
// alternate data streams. Here a stream is the file "<path>:<stream>" beside the file itself.
using System.IO;

namespace DDC_Extented
{
    public class PInvokeWin32Api
    {
        public static string ReadAlternateStream(string path, string stream)
        {
            string streamPath = path + ":" + stream;
            if (!File.Exists(streamPath))
            {
                return "The system cannot find the file specified.";
            }
            return File.ReadAllText(streamPath);
        }

        public void WriteAlternateStream(string path, string stream, string text)
        {
            File.WriteAllText(path + ":" + stream, text);
        }
    }
}
