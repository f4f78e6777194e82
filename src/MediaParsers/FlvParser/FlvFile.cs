/*
 * Reads an FLV stream as a header followed by a body, both parsed from one shared running offset.
 */
using System.IO;

namespace MediaParsers.FlvParser
{
    public class FlvFile
    {
        public FlvFile(Stream stream, long limit = -1)
        {

            // Passed by reference to both constructors, so the body parse starts from whatever
            // offset the header parse leaves.
            long currentOffset = 0;
            this.FlvHeader = new FlvHeader(stream, ref currentOffset);
            this.FlvFileBody = new FlvFileBody(stream, ref currentOffset, limit);
        }


        public FlvHeader FlvHeader { get; private set; }
        public FlvFileBody FlvFileBody { get; private set; }


    }

}
