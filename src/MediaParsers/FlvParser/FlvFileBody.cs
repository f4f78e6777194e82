/*
 * Reads FLV tags one after another from the current stream offset. It keeps each parsed tag until
 * the stream ends, a tag reports a negative next offset, or the optional limit is reached.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MediaParsers.FlvParser
{
    public class FlvFileBody
    {
        private List<FlvTag> tags = new List<FlvTag>();

        public FlvFileBody(Stream stream, ref Int64 offset, Int64 limit = -1)
        {
            // Moves offset past the leading four-byte previous-tag-size field.
            UInt32 previousTagSize0 = stream.ReadUInt32(ref offset);

            while (offset < stream.Length)
            {
                FlvTag tag = new FlvTag(stream, ref offset);

                // A tag with negative NextOffset ends the scan and is not kept.
                if (tag.NextOffset < 0) 
                       break;

                tags.Add(tag);

                // A negative limit, the default, means none. The check runs only after a tag is
                // added, so offset can end past the limit.
                if (limit >= 0 && offset >= limit)
                       return;
            }
        }

        public List<FlvTag> Tags
        {
            get { return tags; } 
        }
    }
}
