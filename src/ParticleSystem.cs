/*
 * Simulates and draws a pool of particles for one emitter, configured by a ParticleDefinition.
 * State lives in parallel arrays indexed by slot, with ParticleActive marking the slots in use and
 * ActiveParticles counting them. SpawnParticles claims free slots through a wrapping scan, and
 * Simulate moves each particle, ages it by one tick and grows a bounding box. Render turns each
 * visible particle into six vertices, uploads them to one HSPrimitive and draws them with depth
 * writes off. Once ActiveParticles reaches 0, NeedsRedraw returns false and GetRenderBounds
 * returns inverted bounds.
 */
using System;
using System.Linq;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;
using Sce.PlayStation.Core.Input;

namespace PSSCommon
{
public class ParticleSystem : Actor
{
	private int							MaxParticles;
	private ParticleDefinition			Definition;
	private HSPrimitive					Prim;
	private VertexPCT[]					VertData;
	
	private bool[]						ParticleActive;
	private Vector3[]					ParticlePos;
	private Vector3[]					ParticleVel;
	private byte[]						ParticleLife;
	private byte[]						ParticleInitialLife;
	private float[]						ParticleSize;

	private int							ActiveParticles = 0;
	private int							FreeParticleScanPos = 0;
	private System.Random				PRNG = new System.Random();
	
	private Vector3						MinBounds = Vector3.Zero;
	private Vector3						MaxBounds = Vector3.Zero;
	
	public ParticleSystem( ParticleDefinition definition, int max_particles )
	{
		Definition = definition;
		MaxParticles = max_particles;
		
		ParticleActive = new bool[MaxParticles];
		ParticlePos = new Vector3[MaxParticles];
		ParticleVel = new Vector3[MaxParticles];
		ParticleLife = new byte[MaxParticles];
		ParticleInitialLife = new byte[MaxParticles];
		ParticleSize = new float[MaxParticles];

		Prim = new HSPrimitive( VertexPCT.Format, HSPrimitive.PrimitiveType.Triangles );
		// Six vertices per particle (two triangles), sized for the case where every slot is drawn.
		VertData = new VertexPCT[MaxParticles*6];
	}
	
	public override void Simulate()
	{
		base.Simulate();
		
		// Loop to compile a bounds of all active particles
		MinBounds = new Vector3( float.MaxValue, float.MaxValue, float.MaxValue );
		// Bounds are reset to inverted extremes before the early return, so with no live particles
		// MinBounds.X stays above MaxBounds.X.
		MaxBounds = new Vector3( float.MinValue, float.MinValue, float.MinValue );
		
		if( ActiveParticles == 0 )
		{
			return;
		}

		// Loop to move and age all particles
		for( int i = 0; i < MaxParticles; i++ )
		{
			if( !ParticleActive[i] )
			{
				continue;
			}
			
			// Motion is scaled by FrameTime * 30, so the definition's velocity and gravity are
			// per-step amounts at that rate; at a FrameTime of 1/60 each frame moves half a step.
			ParticleVel[i] *= 1.0f - Definition.VelocityDamping;
			ParticleVel[i] += Definition.Gravity * Time.FrameTime * 30.0f;
			ParticlePos[i] += ParticleVel[i] * Time.FrameTime * 30.0f;
			
			// Life counts down by one per Simulate call, whatever the frame time; a particle that
			// reaches 0 still moves on that call, is left out of the bounds and is freed on the
			// next call.
			if( ParticleLife[i] > 0 )
			{
				ParticleLife[i]--;

				// Grow the bounds to include this particle
				Vector3	a = ParticlePos[i] - new Vector3( ParticleSize[i], ParticleSize[i], ParticleSize[i] );
				Vector3	b = ParticlePos[i] + new Vector3( ParticleSize[i], ParticleSize[i], ParticleSize[i] );
				
				MinBounds.X = Math.Min( MinBounds.X, a.X );
				MinBounds.Y = Math.Min( MinBounds.Y, a.Y );
				MinBounds.Z = Math.Min( MinBounds.Z, a.Z);
				MaxBounds.X = Math.Max( MaxBounds.X, b.X );
				MaxBounds.Y = Math.Max( MaxBounds.Y, b.Y );
				MaxBounds.Z = Math.Max( MaxBounds.Z, b.Z);
			}
			else
			{
				ParticleActive[i] = false;
				ActiveParticles--;
			}
		}
	}
	
	private int FindFreeParticle()
	{
		// The scan resumes where the last one stopped and checks each slot at most once, so a full
		// pool returns -1 after MaxParticles checks; a found slot is returned without advancing,
		// and the next call sees it occupied and moves on.
		for( int i = 0; i < MaxParticles; i++ )
		{
			if( !ParticleActive[FreeParticleScanPos] )
			{
				return FreeParticleScanPos;
			}
			
			FreeParticleScanPos++;
			if( FreeParticleScanPos >= MaxParticles )
			{
				FreeParticleScanPos = 0;
			}
		}

		return -1;
	}
	
	public override void UpdateRenderSortKey()
	{
		// Particles should be drawn last no matter what
		RenderSortKey = -1.0f;
	}
	
	public void SpawnParticles( Vector3 pos, int number )
	{
		SpawnParticles( pos, number, Vector3.Zero );
	}
	
	public void SpawnParticles( Vector3 pos, int number, Vector3 vel_offset )
	{
		// Checking the count first skips the scan when the pool is full; otherwise a spawn stops
		// early at the first failed search, so fewer than number particles may appear.
		if( ActiveParticles == MaxParticles )
		{
			return;
		}
		
		for( int i = 0; i < number; i++ )
		{
			int			idx = FindFreeParticle();
			if( idx < 0 )
			{
				return;
			}

			ParticleActive[idx] = true;
			ParticlePos[idx] = pos;
			ParticleVel[idx] = vel_offset + Definition.InitialVelocity + RandomPosNegVec3( Definition.InitialVelocityRange );
			// Random.Next excludes its upper bound, so life falls in MinLife to MaxLife-1 (20 to
			// 99 by default); MinLife must not exceed MaxLife.
			ParticleLife[idx] = (byte)PRNG.Next( (int)Definition.MinLife, (int)Definition.MaxLife); 
			ParticleInitialLife[idx] = ParticleLife[idx];
			
			ParticleSize[idx] = (float)PRNG.NextDouble() * (Definition.MaxSize - Definition.MinSize) + Definition.MinSize;
			
			ActiveParticles++;
		}
	}
	
	private Vector3 RandomPosNegVec3( Vector3 range )
	{
		// Each component is uniform in [-range, range); for example, range.Y of 0.3 gives a Y
		// offset between -0.3 and 0.3.
		return new Vector3( ((float)PRNG.NextDouble() - 0.5f) * 2.0f * range.X,
		                    ((float)PRNG.NextDouble() - 0.5f) * 2.0f * range.Y,
		                    ((float)PRNG.NextDouble() - 0.5f) * 2.0f * range.Z );
	}

	// Do a test to see if the effect's been finished so it can be removed
	public override bool NeedsRedraw()
	{
		// We're not dead yet - there's content in the effect; we need to run
		if( ActiveParticles == 0 )
		{
			return false;
		}

		return true;
	}
	
	public override void GetRenderBounds( out Vector3 min, out Vector3 max, out bool coversEntireScreen, out bool boundsAre2D )
	{
		if( ActiveParticles == 0 )
		{
			// No particles, so return inverted bounds
			min = Vector3.One;
			max = Vector3.Zero;
			coversEntireScreen = false;
			boundsAre2D = false;
		}
		else if( MinBounds.X > MaxBounds.X )
		{
			// Bounds are inverted (min bigger than max), so they're invalid
			min = Vector3.One;
			max = -Vector3.One;
			coversEntireScreen = false;
			boundsAre2D = true;
		}
		else
		{
			min = MinBounds;
			max = MaxBounds;
			coversEntireScreen = false;
			boundsAre2D = false;
		}
	}
	
	public override void Render()
	{
		base.Render();

		if( ActiveParticles == 0 )
		{
			return;
		}

		int		num_verts = 0;
		
		// Reciprocals are computed once per frame; a period of 0 gives a reciprocal of 0, and
		// because life is never negative or above initial_life, that period's condition never
		// fires.
		int		end_of_life_scale_period = Definition.EndOfLifeScalePeriod;
		float	end_of_life_scale_period_recip = end_of_life_scale_period > 0 ? 1.0f / end_of_life_scale_period : 0.0f;
		int		start_of_life_scale_period = Definition.StartOfLifeScalePeriod;
		float	start_of_life_scale_period_recip = start_of_life_scale_period > 0 ? 1.0f / start_of_life_scale_period : 0.0f;
		int		end_of_life_fade_period = Definition.EndOfLifeFadePeriod;
		float	end_of_life_fade_period_recip = end_of_life_fade_period > 0 ? 1.0f / end_of_life_fade_period : 0.0f;
		int		start_of_life_fade_period = Definition.StartOfLifeFadePeriod;
		float	start_of_life_fade_period_recip = start_of_life_fade_period > 0 ? 1.0f / start_of_life_fade_period : 0.0f;
		
		// Loop over particles building geometry
		for( int i = 0; i < MaxParticles; i++ )
		{
			if( !ParticleActive[i] )
			{
				continue;
			}
			
			// Make local versions of data for legibility
			float		size = ParticleSize[i];
			int			life = ParticleLife[i];
			int			initial_life = ParticleInitialLife[i];
			int			alpha = 255;

			// Scale-based life		
			if( life < end_of_life_scale_period )
			{
				// With the default end period of 15, a particle at life 6 is drawn at 6/15 = 0.4
				// of its size.
				size *= life * end_of_life_scale_period_recip;
			}
			if( life > initial_life - start_of_life_scale_period )
			{
				// With the default start period of 5 and an initial life of 50, life 48 scales by
				// (50-48)/5 = 0.4; a particle not yet simulated has life equal to its initial
				// life, so it gets size 0 and is skipped below.
				size *= (initial_life - life) * start_of_life_scale_period_recip;
			}

			// Fade-based life
			if( life < end_of_life_fade_period )
			{
				// Alpha follows the same linear ramps as size, running from 0 at the ends of life
				// up to 255.
				alpha = (int)(alpha * life * end_of_life_fade_period_recip);
			}
			if( life > initial_life - start_of_life_fade_period )
			{
				alpha = (int)(alpha * (initial_life - life) * start_of_life_fade_period_recip);
			}
			
			// Zero-size particles are dropped before any vertices are written, so num_verts can
			// stay 0 even when particles are active.
			if( size < 0.0001f )
			{
				continue;
			}

			// Clamp to byte range
			alpha = Math.Min( Math.Max( alpha, 0 ), 255 );

			// Convert alpha to colour
			uint		colour = (uint)(alpha << 24) | 0x00FFFFFF;

			// We could use indexing, but it's not really needed - the particle manager will be used sparingly if at all
			
			VertData[num_verts].Position = ParticlePos[i];
			// All six vertices share the particle's position and colour, which is white with the
			// computed alpha in the top byte. They differ only in TexCoords0, which holds the
			// signed corner offset scaled by size: (-,-), (+,-), (-,+), then (+,-), (-,+), (+,+),
			// forming two triangles.
			VertData[num_verts].TexCoords0 = new Vector2( -size, -size );
			VertData[num_verts].Colour = colour;
			num_verts++;

			VertData[num_verts].Position = ParticlePos[i];
			VertData[num_verts].TexCoords0 = new Vector2( size, -size );
			VertData[num_verts].Colour = colour;
			num_verts++;

			VertData[num_verts].Position = ParticlePos[i];
			VertData[num_verts].TexCoords0 = new Vector2( -size, size );
			VertData[num_verts].Colour = colour;
			num_verts++;

			VertData[num_verts].Position = ParticlePos[i];
			VertData[num_verts].TexCoords0 = new Vector2( size, -size );
			VertData[num_verts].Colour = colour;
			num_verts++;

			VertData[num_verts].Position = ParticlePos[i];
			VertData[num_verts].TexCoords0 = new Vector2( -size, size );
			VertData[num_verts].Colour = colour;
			num_verts++;

			VertData[num_verts].Position = ParticlePos[i];
			VertData[num_verts].TexCoords0 = new Vector2( size, size );
			VertData[num_verts].Colour = colour;
			num_verts++;
		}

		if( num_verts == 0 )
		{
			// Don't bother attempting to render anything
			return;
		}
		// Only the first num_verts entries are uploaded, so stale vertices left past them from
		// earlier frames are not used.
		Prim.SetData( ref VertData, num_verts );
		
		Shader.ActiveShader = Shaders.Particle3D;
		
		// Particle positions are already in world space, so an identity world matrix is set.
		Matrix4		world = Matrix4.Identity;
		RenderStateManager.SetWorldMatrix( ref world );
		Shader.ActiveShader.SetUniform( Shader.ShaderUniform.Texture0, 0, Definition.Tex );
		RenderStateManager.SetNoTextureTransforms();
		// Depth writes are off only for this draw and are turned back on afterwards, so later
		// draws write depth as usual.
		RenderStateManager.SetDepthWrite( false );
		Prim.Render();
		RenderStateManager.SetDepthWrite( true );
	}
}

public class ParticleDefinition
{
	public HSTexture					Tex;
	
	/// <summary>
	/// Velocity and gravity are per-step amounts (see Simulate); lives are counted in Simulate
	/// ticks and stored as bytes, so they are at most 255.
	/// </summary>
	public Vector3						InitialVelocity = new Vector3( 0.0f, 0.4f, 0.0f );
	public Vector3						InitialVelocityRange = new Vector3( 0.1f, 0.3f, 0.1f );
	public byte							MinLife = 20;
	public byte							MaxLife = 100;
	public Vector3						Gravity = new Vector3( 0.0f, -0.05f, 0.0f );
	public float						VelocityDamping = 0.01f;
	public float						MinSize = 0.2f;
	public float						MaxSize = 0.4f;
	
	/// <summary>
	/// These periods are counted in Simulate ticks at the start or end of a particle's life, over
	/// which size or alpha ramps linearly; 0 turns that ramp off.
	/// </summary>
	public int							StartOfLifeScalePeriod = 5;
	public int							EndOfLifeScalePeriod = 15;
	public int							StartOfLifeFadePeriod = 0;
	public int							EndOfLifeFadePeriod = 0;
}

}	// namespace PSSCommon
