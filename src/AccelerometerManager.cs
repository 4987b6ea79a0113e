/*
 * Polls the motion sensor on each Update call, publishes raw acceleration and angular velocity
 * through public statics, and derives an orientation from an exponentially smoothed acceleration.
 * A sample flagged Skip zeroes the raw values but leaves the smoothed vector and orientation as
 * they were.
 */
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Input;

namespace PSSCommon
{
	public class AccelerometerManager
	{
		public static Vector3 acceleration = Vector3.Zero;
		public static Vector3 angularVel = Vector3.Zero;
		public static DisplayManager.DeviceOrientation orientation = DisplayManager.DeviceOrientation.Landscape;
		static Vector3 smoothedAcc = Vector3.Zero;
		public static bool Enabled = true;
		
		public static void Update()
		{
			if( !Enabled )
			{
				return;
			}
			
			MotionData data = Motion.GetData(0);
			// are we sampling binning?
			if( data.Skip )
			{
				acceleration = Vector3.Zero;
				angularVel = Vector3.Zero;
				return;
			}
			acceleration = data.Acceleration;
			angularVel = data.AngularVelocity;
			
			// orientation
			const float oneMinusDecay = 0.3f;
			const float decayRate = 1.0f - oneMinusDecay;
			// Keeps 70% of the old value and adds 30% of the new one. Holding X at 1.0 from zero
			// gives 0.3, 0.51, 0.657, 0.76, then 0.832, so X first passes 0.8 on the fifth update.
			smoothedAcc = (smoothedAcc * decayRate) + (acceleration * oneMinusDecay);
			
			const float MIN_VALUE_FOR_DETERMINING_ORIENTATION = 0.8f;
			// X is tested before Y, and if no axis passes ±0.8 the previous orientation is kept.
			if( smoothedAcc.X > MIN_VALUE_FOR_DETERMINING_ORIENTATION )
			{
				orientation = DisplayManager.DeviceOrientation.PortraitRev;
			}
			else if( smoothedAcc.X < -MIN_VALUE_FOR_DETERMINING_ORIENTATION )
			{
				orientation = DisplayManager.DeviceOrientation.Portrait;
			}
			else if( smoothedAcc.Y < -MIN_VALUE_FOR_DETERMINING_ORIENTATION )
			{
				orientation = DisplayManager.DeviceOrientation.Landscape;
			}
			else if( smoothedAcc.Y > MIN_VALUE_FOR_DETERMINING_ORIENTATION )
			{
				orientation = DisplayManager.DeviceOrientation.LandscapeRev;
			}
		}
	}
}
