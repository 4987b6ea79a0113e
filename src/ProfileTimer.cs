/*
 * Measures the average time a repeated section of code takes: time accumulates over Start/Stop
 * pairs, and every CycleCount stops averageTimeInMS is recomputed and the stopwatch reset. Each
 * timer adds itself to the static allTimers list when constructed.
 */
using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Environment;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;
using Sce.PlayStation.Core.Input;

namespace PSSCommon
{
public class ProfileTimer
{

public static bool dumpProfilesToConsole = false;

public string Name;

	public static List<ProfileTimer>	allTimers = new List<ProfileTimer>();
private System.Diagnostics.Stopwatch	Timer = new System.Diagnostics.Stopwatch();
private int								TotalHits = 0;
private int								CycleCount = 30;
public float							averageTimeInMS;

	public ProfileTimer( string name )
	{
		Name = name;
		allTimers.Add( this );
	}

	public ProfileTimer( string name, int cycle_count )
	{
		Name = name;
		CycleCount = cycle_count;
		allTimers.Add( this );
	}

	public void Start()
	{
		Timer.Start();
	}

	public void Stop()
	{
		Timer.Stop();
		TotalHits++;
		if( TotalHits >= CycleCount )
		{
			// For example, 30 stops totalling 150 ms give 5 ms; the value then holds until the
			// next cycle completes.
			averageTimeInMS = (float)Timer.Elapsed.TotalMilliseconds / TotalHits;
			if( dumpProfilesToConsole )
			{
				System.Console.WriteLine( Name + ": " + averageTimeInMS + "ms" );
			}
			TotalHits = 0;
			Timer.Reset();
		}
	}


}

} // namespace PSSCommon
