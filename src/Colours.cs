namespace PSSCommon
{
	// Packed 0xAABBGGRR vertex colours
	public class Colours
	{
		/// <summary>
		/// All four channels are 0xFF; drawing code compares colours against this to skip tinting.
		/// </summary>
		public const uint White = 0xFFFFFFFF;
	}
}
