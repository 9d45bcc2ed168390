using System;
using System.Collections.Generic;
using System.Linq;
using Calbedex.Shared.Geometry2D;

namespace VConfigData.Graphics2D
{
	public class Geometry2DUtils
	{

		/// <summary>
		/// Gift-wrapping walk that starts at vertices[minidx] heading along +X. Each step takes the
		/// point with the smallest turn from the current heading, and the result never has more
		/// points than vertices.
		/// </summary>
		private static List<Double2> GetConvexHull(List<Double2> vertices, int minidx)
		{
			Double2 curr = vertices[minidx];
			Double2 currdir = new Double2(1, 0);
			List<Double2> retval = new List<Double2>();

			// Points closer than this to the current point count as the same point and are
			// skipped.
			double angleeps = 0.00001;
			
			while (retval.Count < vertices.Count) {
				retval.Add(curr);
				Double2 best = new Double2();
				double bestdir = double.MinValue;

				foreach (Double2 p in vertices) {
					Double2 x = p - curr;
					double d = x.Length();
					if (d < angleeps)
						continue;
					// Cosine of the angle between the step and the heading; 1 means straight
					// ahead.
					double idot = x.Dot(currdir) / d;
					if (idot > bestdir) {
						bestdir = idot;
						best = p;
					}
				}
				

				if (bestdir < double.MinValue)
					break;

				// Stops once the next point would be the start again, closing the hull.
				if (best.Dist(retval[0]) < angleeps)
					break;

				if (retval.Count > 1)
				{
					// Also stops when heading back to the start turns no more than the best
					// candidate, so points almost in line with the start do not extend the hull.
					if (Double2.Normalize(retval[0]-curr).Dot(currdir) >= bestdir - 0.00001)
						break;
				}

				currdir = Double2.Normalize(best-curr);
				curr = best;
					
			}
			return retval;

		}


		/// <summary>
		/// Outline is the convex hull of all segment endpoints, with concave runs (backdrafts)
		/// traced back in where a hull edge is not an input segment. No lines give an empty list,
		/// and a hull of under 3 points is returned as is.
		/// </summary>
		public static List<Double2> GetOutline(Geometry2D geo)
		{
			// Entries 2k and 2k+1 are the two ends of one segment.
			List<Double2> lines = new List<Double2>();

			foreach(Primitive2D p in geo.Primitives)
				lines.AddRange(p.GetLines());

			if (lines.Count == 0)
				return new List<Double2>();

			AABS bs = new AABS();
			
			int minidx = 0; //index into all the uniq points
			for (int l = 1; l < lines.Count; l++) {
				bs.Update(lines[l]);

				// Lowest Y becomes the hull start; on ties the first one wins.
				if (lines[l].Y < lines[minidx].Y) //takes first one if there are many
					minidx = l;
			}

			// Tolerances scale with the drawing: a 200-unit extent gives epsilon 1.0 and
			// lincoEpsilon 0.05.
			double epsilon = Math.Max(bs.Max.X-bs.Min.X, bs.Max.Y-bs.Min.Y) * 0.005; // dist of duplicate points.
			double lincoEpsilon = epsilon * 0.05; // allow backdrafts over epsilon * 0.05, 
															// otherwise it is most likely a point intersecting another line.
															// REMARK: Updated with new large backdraft tests
			// Get the convexhull for a basic polygon.
			List<Double2> convexHull = GetConvexHull(lines, minidx);


			if (convexHull.Count < 3) // this is a line or point, just use convexhull.
				return convexHull;

			// Look for backdrafts, triangles are skipped from this check
			List<Double2> pointsout = new List<Double2>();
			for (int in_cnt = 0; in_cnt < convexHull.Count; in_cnt++) {
				Double2 p = convexHull[in_cnt];
				Double2 pprev = convexHull[((in_cnt-1)+convexHull.Count)%convexHull.Count];
				
				// check if this line exists, then there is not backdraft.
				bool checkindata = false;
				for (int idx = 0; idx < lines.Count; idx+=2) {
					// A hull edge matching an input segment in either direction is kept unchanged.
					if ((lines[idx] == p && lines[idx+1] == convexHull[(in_cnt+1)%convexHull.Count]) ||
						(lines[idx+1] == p && lines[idx] == convexHull[(in_cnt+1)%convexHull.Count])) {
						checkindata = true;
						break;
					}
				}
				if (checkindata) {
					pointsout.Add(p);
					continue;
				}

				List<Double2> linepts = new List<Double2>();
				bool found = false;
				//backtrace
				while (linepts.Count < lines.Count) {
					Double2 bestli = new Double2(0,0);
					Double2 bestc = bestli;

					Double2 prevpp = pprev;
					Double2 origp = p;

						// extend p a bit to push away doublets if backdraft, needed because max accuracy is used when redrafting
						// NOTE: This also comes into play when backdrafts seems to be close to the horizontal or vertial axis.
					Double2 secdir = p - pprev;
					// Extends the traced segment by epsilon past p so crossings at its very end
					// still pass the box test.
					Double2 extendvec = Double2.Normalize(secdir) * epsilon;
					origp += extendvec;
					Double2 seg_hi = prevpp;
					Double2 seg_lo = prevpp;
					if (origp.X < seg_hi.X)
						seg_lo.X = origp.X;
					else
						seg_hi.X = origp.X;
					if (origp.Y < seg_hi.Y)
						seg_lo.Y = origp.Y;
					else
						seg_hi.Y = origp.Y;
						// END-NOTE:
				
					double best = double.MaxValue;
					double closest = double.MaxValue;
					for (int i = 0; i < lines.Count; i+=2) {
						Double2 l1 = lines[i];
						Double2 l2 = lines[i+1];

						Double2 lnsec;

						double d1 = l1.Dist(p);
						double d2 = l2.Dist(p);
						// An endpoint within epsilon of p counts as the crossing itself.
						if (d1 < d2 && d1 < epsilon)
							lnsec = l1;
						else if (d2 < epsilon)
							lnsec = l2;
						else 
						{
							// Test segments grow by epsilon at both ends so crossings at their
							// tips are not missed.
							Double2 l12 = Double2.Normalize(l2-l1) * epsilon;
							l1 -= l12;
							l2 += l12;
							Double2 hi = l1;
							Double2 lo = l1;
							if (l2.X < l1.X)
								lo.X = l2.X;
							else
								hi.X = l2.X;
							if (l2.Y < l1.Y)
								lo.Y = l2.Y;
							else
								hi.Y = l2.Y;

							// NOTE: quick check for if the lines has any overlap region on bounding boxes.
							if (hi.Y < seg_lo.Y || hi.X < seg_lo.X || lo.Y > seg_hi.Y || lo.X > seg_hi.X)
								continue;

							lnsec = Tools2D.LineLineIntersect(prevpp, p, lines[i], lines[i+1]);
						
							// NOTE: 
							// lnsec is now the intersection point of the secdir and the test line. 
							// now check if the line crosses, or glances edges.

							// NOTE: lnsec is interconnected between the two lines, so checking secdir is sufficient.
							if (Double2.Dot(secdir, lnsec - prevpp) < 0 || Double2.Dot(secdir, lnsec - origp) > 0
								|| Double2.Dot(l2-l1, lnsec - l1) < 0 || Double2.Dot(l2-l1, lnsec - l2) > 0) 
								continue;


						}
						// End-NOTE	 

						double nd = (lnsec-prevpp).Length();

						// Crossings within lincoEpsilon of the start are ignored unless they are
						// p, so the point just reached is not taken again.
						if (nd > lincoEpsilon || lnsec == p) 
						{ // fixate on epsilon to respect line segments and not points
							if (nd < best + epsilon) 
							{
								const double TWO_PI = Math.PI*2;
								double relateang = (float)TWO_PI;
								double relateang2 = (float)TWO_PI;
								double d11 = (lines[i]-lnsec).Length();
								double d12 = (lines[i+1]-lnsec).Length();

								double ang = (float)(Math.Atan2(secdir.Y, secdir.X));

								if (d11 > lincoEpsilon || d11 > d12) 
								{
									// Angle of this end relative to the travel direction, wrapped
									// to [-pi, pi) with a 0.01 bias. An end that lies at the
									// crossing and is nearer than the other keeps 2*pi, so it
									// never wins.
									relateang = ((Math.Atan2(lines[i].Y-lnsec.Y, lines[i].X-lnsec.X)-ang+(TWO_PI*1.5)-0.01)%TWO_PI)-Math.PI;								
								}
								if (d12 > lincoEpsilon || d12 > d11) 
								{
									relateang2 = ((Math.Atan2(lines[i+1].Y-lnsec.Y, lines[i+1].X-lnsec.X)-ang+(TWO_PI*1.5)-0.01)%TWO_PI)-Math.PI;
								}

								if (relateang > lincoEpsilon && relateang2 > lincoEpsilon  
									&& (closest < lincoEpsilon || nd < secdir.Length())) {	   // triangle case
									
								} else {
									if (closest < lincoEpsilon && best+lincoEpsilon < nd) {
									
									} else if (relateang >= closest && relateang2 >= closest
										&& nd > best - lincoEpsilon){ // if sharp angle
										
									} else {
										// Keeps the nearest crossing. Of its two ends, the one
										// with the smaller relative angle becomes the next p.
										best = Math.Min(nd, best);
										closest = ((relateang<relateang2) ? relateang : relateang2);
										bestc = lnsec;
										bestli = ((relateang<relateang2) ? lines[i] : lines[i+1]);
									}
								}
							}
						}
						
					}
					if (best < float.MaxValue) { // interections, so use it
						found = true;

						// Stops when the trace reaches the next hull point.
						if (linepts.Count > 0 && (bestc.Dist(convexHull[(in_cnt+1)%convexHull.Count]) < lincoEpsilon )) {
							// new intersections point is to close to the first so discard
							break;
						}
						foreach (Double2 d in linepts) {
							// there seems to be existing duplicates
							if (bestc == d) {
								found = false;
								break;
							}
						}

						// Test if backdrafts to close to the outer polygon - to prevent backtracking
						for (int cons = 0; cons < convexHull.Count; cons++) {
							// A traced point landing on another hull point counts as a failed
							// trace, and the hull point is used instead.
							if (cons == in_cnt || cons == (in_cnt+1)%convexHull.Count)
								continue;

							if (bestc.Dist(convexHull[cons]) < lincoEpsilon) {
								found = false;
								break;
							}
						}

						
						if (!found)
							break;

						linepts.Add(bestc);
						pprev = bestc;
						p = bestli;
					} 
					else 
					{
						break;
					}
					
				}
				// The traced points replace the hull point, or the hull point stays if tracing
				// failed.
				if (found) { // Fixup with backdrafts
					pointsout.AddRange(linepts);
				}
				else {
					pointsout.Add(convexHull[in_cnt]);
				}
			}
			return pointsout;
		}
	}
}
