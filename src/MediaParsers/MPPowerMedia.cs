/*
 * Names four stereo channel modes as values 0 through 3.
 */
namespace MediaParsers
{
    public enum Channel
    {
        Stereo = 0x0,
        JointStereo = 0x1,
        DualChannel = 0x2,
        SingleChannel = 0x3
    }
}
