using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;


using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using SlimDX.Direct3D9;

using SlimDX;

namespace ObjFile
{
	#region PluginInfo
	[PluginInfo(Name = "LineAnimation",
	            Category = "VVVVjs",
	            Shortcut = "",
	            Author = "Sample Author",
	            Help = "",
	            AutoEvaluate = true,
	            Version = "")]
	#endregion PluginInfo
	public class LineAnimation : IPluginEvaluate, IDisposable
	{
		#region fields & pins
#pragma warning disable 0169, 0414, 0067
		
		//VVVV plugin host
		IPluginHost2 plHost;
		
		//input pins
		[Input("Points")]
		ISpread<Vector3> inPoints;
		

		[Input("Lengths")]
		ISpread<float> inLens;
		
		[Input("Position", IsSingle=true, MinValue = 0, MaxValue = 1)]
		Pin<float> inPos;
		
		[Output("CurrentPoint")]
		Pin<Vector3> outPoint;
		

		
		
		#endregion fields & pins
		
		List<Vector3> points = new List<Vector3>();
		List<float> lens = new List<float>();
		
		List<PIndex> indexes = new List<PIndex>();
		
		List<float> ldiffs = new List<float>();
		List<Vector3> pdiffs = new List<Vector3>();
		
		bool isInit = false;
		
		float prevPos = 0;
		float duration = 0;
		
		struct PIndex {
			public float timeStart;
			public int index;

			public PIndex(float st, int ind) {
				this.timeStart = st;
				this.index = ind;
			}
		}

		[ImportingConstructor]
		public LineAnimation(IPluginHost2 pluginHost)
		{
			//assign host
			this.plHost = pluginHost;

		}
		
		#region dispose
		// This method is called by the IDisposable interface when
		// this plugin is destroyed. You can dispose additional objects here.
		public void Dispose()
		{
		}
		#endregion dispose
		
		void CreateIndexes() {
			
			
			// The path is sampled into a fixed 30 entries of start length and index.
			int packs = 30;
			
			indexes.Clear();
			
			float inde = (float)lens.Count / packs;
			
			for (int i=0; i<packs; i++)
			{
				// Entry i points at the length index at fraction i/30 of the list.
				int inx = (int)(inde * i);
				
				indexes.Add(new PIndex(lens[inx], inx));
			}
			
			
			
			
			
			pdiffs.Clear();
			
			Vector3 p;
			// The last point's difference is zero, so the final segment has no length.
			Vector3 next = new Vector3();
			for (int i=0; i<points.Count; i++) {
				p = points[i];
				if (i != points.Count-1) {
					next = points[i+1];
				} else {
					next = points[i];
				}
				Vector3 vsum = new Vector3(next.X-p.X,
				                           next.Y-p.Y,
				                           next.Z-p.Z);
				
				pdiffs.Add(vsum);
			}
			
			
			
			duration = lens[lens.Count-1];
		}
		
		/// <summary>
		/// Returns the last index whose cumulative length is below val, e.g. lens {1,3,6} and val 4
		/// give 1; val at or under lens[0] gives 0.
		/// </summary>
		int GetIndexByValue(float val) {
			int minDist = 0;
			for (int i=0; i<lens.Count; i++) {
				float ll = lens[i];
				
				if (val > ll) {
					minDist = i;
				} else {
					break;
				}
			}
			
			return minDist;
		}
		
		Vector3 GetPositionByValue(float val) {
			int ind = GetIndexByValue(val);
			float tstart = lens[ind];
			Vector3 pStart = points[ind];
			float ldist = ldiffs[ind];
			
			// lens[ind] is the length at which point ind is reached, so pdelta is measured from
			// the segment start.
			float pdelta = (val - tstart) / ldist;
			// A zero-length segment would divide by zero; the result is forced to the segment's
			// end.
			if (ldist==0) pdelta = 1;
			
			
			Vector3 vdiff = pdiffs[ind];
			Vector3 pfinal = new Vector3(
				pStart.X+vdiff.X*pdelta,
				pStart.Y+vdiff.Y*pdelta,
				pStart.Z+vdiff.Z*pdelta
				);
			return pfinal;
		}
		
		//called each frame by vvvv
		public void Evaluate(int SpreadMax)
		{
			
			// The path is rebuilt when the number of points changes or a point moves.
			bool changed = inPoints.SliceCount!=points.Count;
			for (int i=0; i<points.Count && !changed; i++)
				changed = !inPoints[i].Equals(points[i]);
			if (changed) {
				
				points.Clear();
				
				lens.Clear();
				ldiffs.Clear();
				float totalDuration = 0;
				for (int i=0; i<(inPoints.SliceCount); i++) {
					Vector3 p = inPoints[i];
					Vector3 next = new Vector3();
					if (i != inPoints.SliceCount-1) {
						next = inPoints[i+1];
					} else {
						next = inPoints[i];
					}
					
					float dXp = next.X-p.X;
					float dYp = next.Y-p.Y;
					float dZp = next.Z-p.Z;
					
					
					// Segment length; lens collects the length at which each point is reached,
					// so the last point's entry is the total path length.
					float l = Convert.ToSingle(Math.Sqrt(dXp*dXp+dYp*dYp+dZp*dZp));
					ldiffs.Add(l);
					
					lens.Add(totalDuration);
					
					totalDuration += l;
					
					points.Add(p);
				}
				
				// An empty path has no lengths to index and no point to give.
				isInit = points.Count > 0;
				if (isInit) CreateIndexes();
			}
			
			
			

			
				// Position is clamped to 0..1 and scaled by the total length; output updates only
				// when the position or the path changes.
				if ((inPos[0]!=prevPos || changed) && isInit) {
					prevPos = inPos[0];
					if (prevPos<0) prevPos = 0;
					if (prevPos>1) prevPos = 1;
					
					outPoint[0] = GetPositionByValue(prevPos*duration);
				}
				
		}
	}
}
