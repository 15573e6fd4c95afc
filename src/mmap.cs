using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace Analyzer
{
    /// <summary>
    /// Reads the header that the SampleCollector service publishes in its named shared memory.
    /// </summary>
    public class mmap
    {
        public const string SHARED_HEADER_NAME = "Global\\SampleCollectorHeader";
        private const int ERROR_FILE_NOT_FOUND = 2;

        public struct ipchdr
        {
            public int sample_interval;
        }

        // The Windows error code of the last failed open; 0 after a successful read.
        public int Lasterr;

        /// <summary>
        /// Returns the header, or an empty one when the shared memory cannot be opened.
        /// </summary>
        public ipchdr getipchdr()
        {
            ipchdr h = new ipchdr();
            try
            {
                using (MemoryMappedFile section = MemoryMappedFile.OpenExisting(SHARED_HEADER_NAME, MemoryMappedFileRights.Read))
                using (MemoryMappedViewAccessor view = section.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
                {
                    view.Read(0, out h);
                }
                Lasterr = 0;
            }
            catch (FileNotFoundException)
            {
                Lasterr = ERROR_FILE_NOT_FOUND;
            }
            catch (Exception e)
            {
                Lasterr = System.Runtime.InteropServices.Marshal.GetHRForException(e) & 0xFFFF;
            }
            return h;
        }
    }
}
