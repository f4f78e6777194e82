/*
 * Declares an empty class with no members, fields or behaviour.
 */
namespace MediaParsers.FlvParser
{
    public class AACAudioData
    {
    }
}
