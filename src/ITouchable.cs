using Sce.PlayStation.Core;

namespace PSSCommon
{
	/// <summary>
	/// Interface that any object can implement that can be interacted with the TouchManager class
	/// </summary>
	public interface	ITouchable
	{
		// return true to claim touch, return false if object does not want to track touch
		bool NotifyInitialTouch( TouchManager.Touch touch );
		/// <summary>
		/// Reports the touch area as min and max corners, plus a flag saying whether they are 2D.
		/// </summary>
		void GetTouchBounds( out Vector3 minBounds, out Vector3 maxBounds, out bool boundsAre2D );
		Matrix4 GetTouchMatrix();
	}
}
