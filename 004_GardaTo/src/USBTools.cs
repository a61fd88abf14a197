using System.IO;

namespace HaleyComm
{
    public static class USBTools
    {
        /// <summary>
        /// The file's text, or null when it can't be read.
        /// </summary>
        public static string readFile(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (IOException)
            {
                return null;
            }
            catch (System.UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
