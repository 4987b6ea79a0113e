/*
 * Shares one static frame duration, fixed at one sixtieth of a second.
 */
namespace PSSCommon
{
    public class Time
    {
        public Time()
        {
        }

        public static float FrameTime = 1.0f / 60.0f;
    }
}
