/*
 * Handles the editing side of a stream's drawn route: hit-testing control points, moving one
 * segment or the whole line, placing labels and attachments, reconnecting ends to ports, merging
 * routes, and passing split streams, tees and texts from one stream to another. A route is a list
 * of Vector objects in m_Route[m_nIndex], and each Vector holds world coordinates (m_X, m_Y) and
 * device coordinates (m_nX, m_nY); code that edits one set calls ToWc or ToDvc to bring the other
 * up to date. The two Move methods open a history group first and close it afterwards. After an
 * edit they recompute the label box, attachments, annotations, region and route. A split stream
 * points to its base through m_baseStream, and tee bookkeeping is always passed up to that base.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using AspenTech.Adb.Acs;

namespace pfslib
{
	public partial class Stream : Block
	{
		#region public members

		/// <summary>
		/// Walks the active route one segment at a time, from the previous vertex (X0,Y0) to the
		/// current one, and tests the device point (xx,yy) against each. Near a vertex (under 4
		/// pixels on both axes) it gives type 0 and a corner. Near the line of an axis-aligned
		/// segment it gives type 1 and that segment's two ends. Example: route
		/// (0,0),(0,100),(50,100) and click (1,99) match vertex 1, giving "x 0 0 y 50 100" and
		/// ithnode 1. With no match the result is "", and type is still set to 1 if any
		/// axis-aligned segment was checked.
		/// </summary>
		public string GetControlPoints(int xx, int yy, ref int type, ref int ithnode)
		{
			string tval = "";
			int X0 = 0;
			int Y0 = 0;
			bool bFirst = true;
			ithnode = 0;
			// The first vector only starts the first segment.
			foreach (Vector v in m_Route[m_nIndex])
			{ 
				if (bFirst)
				{
					X0 = v.m_nX; Y0 = v.m_nY;
					bFirst = false;
					continue;
				}
				// ithnode is the index of the current vertex; the corner case undoes one step so
				// it points at the matched vertex.
				ithnode = ithnode+1;
				int X = v.m_nX; int Y = v.m_nY;
				// Second step of a corner match: add the following vertex, using the other axis
				// letter from the one already stored.
				if (!String.IsNullOrEmpty(tval))
				{
					if (tval[0] == 'x')
						tval = tval + " y ";
					else
						tval = tval + " x ";
 					tval = tval +X.ToString()+" "+Y.ToString();
					ithnode = ithnode-1;
					break;
				}
				else
				{
					// If the match is on the last vertex, the loop ends here and only the start
					// part is returned.
					if (Math.Abs(xx-X)<4 && Math.Abs(yy-Y)<4)
					{
						type = 0;
						//for converter
						if (X == X0)
							tval = "x "+X0.ToString()+" "+Y0.ToString();
						else
							tval = "y "+X0.ToString()+" "+Y0.ToString();
					}
					else
					{
						// Type 1 checks only the distance across the segment (up to and including
						// 4 pixels), not where the point falls along its length.
						if (X == X0)
						{
							type = 1;
							if (Math.Abs(xx-X)<=4)
							{
								tval = "x "+X0.ToString()+" "+Y0.ToString()
									+" x "+X.ToString()+" "+Y.ToString();
								break;
							}
						}
						else if (Y == Y0)
						{
							type = 1;
							if (Math.Abs(yy-Y)<=4)
							{
								tval = "y "+X0.ToString()+" "+Y0.ToString()
									+" y "+X.ToString()+" "+Y.ToString();
								break;
							}
						}
					}
				}
				X0 = X; Y0 = Y;
			}

			return tval;
		}

		
		/// <summary>
		/// True if any one of three tests holds: the model name, a "Loop" group type, or the
		/// INFORMATION stream class.
		/// </summary>
		public bool IsControlStream
		{
			get
			{
				if (m_ModelName == "ControlSignal")
					return true;
				if (GroupType == "Loop")
					return true;
				if (m_nStrClass == (int)StreamClass.INFORMATION)
					return true;
				return false;
			}
		}

		/// <summary>
		/// Creates a one-element m_flowrate when it is missing. GetPieChart0 then gives a single
		/// 360-degree slice.
		/// </summary>
		public void SetTotalFlow(double flowrate)
		{
			if (m_flowrate == null)
				m_flowrate = new double[1];
			m_totalFlow = flowrate;
		}

		/// <summary>
		/// Any name not listed here returns "n.a."; listed values are formatted by LegendFlowValue.
		/// </summary>
		public string GetProperty(string name)
		{
			string value = "n.a.";
			if (name == "Temperature")
				value = LegendFlowValue(m_temperature);
			else if (name == "Pressure")
				value = LegendFlowValue(m_pressure);
			else if (name == "MassFlow")
				value = LegendFlowValue(m_totalFlow);
			else if (name == "MolarFlow")
				value = LegendFlowValue(m_totalFlow_mole);
			else if (name == "VaporFrac")
				value = LegendFlowValue(m_vaporfraction);
			return value;
		}

		/// <summary>
		/// Returns the first text with a matching Index, or null.
		/// </summary>
		public Text SearchText(int index)
		{
			foreach (Text text in m_texts)
			{
				if (text.Index == index)
					return text;
			}
			return null;
		}

		#endregion

		#region internal members
		/// <summary>
		/// A hidden stream returns before m_region is cleared, so its old region stays.
		/// </summary>
		internal override void GetRegion(Pfsenv env)
		{
			if (!IsVisible(env))
				return;
			m_region = Rectangle.Empty;
			// Reads three route slots, so m_Route must have at least three entries; empty routes
			// are skipped.
			for (int i = 0; i < 3; i++)
			{
				if (m_Route[i].Count == 0)
					continue;
				DrawLeg0(env, i);
			}
			DrawLabelBox(null, env);
		}


		/// <summary>
		/// The composition array for the chosen basis must exist. If the molar one is missing, the
		/// chart is built from per-component flows instead; if the mass one is missing, the result
		/// is null.
		/// </summary>
		internal PieChart GetPieChart(Flowsheet flowsheet, int orientation, int thickness, bool bMass)
		{
			if (!bMass && m_flowcomposition == null ||
				bMass && m_flowcomposition_mass == null)
			{
				if (!bMass)
					return GetPieChart0(flowsheet, orientation, thickness);
				return null;
			}
			// The radius grows with flow relative to the largest stream: flow 50, max 200 and
			// thickness 8 give 50/200*8 = 2, then 3.
			int radius = (int)(m_totalFlow / flowsheet.MaxStreamFlow * thickness) + 1;
			// With a zero maximum the division above has no usable value, so the radius is set to
			// 1.
			if (flowsheet.MaxStreamFlow == 0)
				radius = 1;

			// Each fraction becomes degrees (0.25 gives 90). Components with empty names are
			// skipped, and unused slots at the end stay 0.
			double[] slices = new double[flowsheet.Ncomp];
			int nslice = 0;
			if (bMass)
			{
				for (int i = 0; i < m_flowcomposition_mass.Length; i++)
				{
					if (i < flowsheet.Components.Count && flowsheet.Components[i] != "")
					{
						slices[nslice++] = m_flowcomposition_mass[i] * 360;
					}
				}
				return new PieChart(radius, slices, orientation, m_ID);
			}
			for (int i = 0; i < m_flowcomposition.Length; i++)
			{
				if (i < flowsheet.Components.Count && flowsheet.Components[i] != "")
				{
					slices[nslice++] = m_flowcomposition[i] * 360;
				}
			}
			return new PieChart(radius, slices, orientation, m_ID);
		}
		/// <summary>
		/// Every flow except the last becomes whole degrees of total flow, and the last slot takes
		/// what is left so the sum is 360. Example: flows [30,60,10] with total 100 give 108, 216,
		/// then 36.
		/// </summary>
		private PieChart GetPieChart0(Flowsheet flowsheet, int orientation, int thickness)
		{
			int radius = (int)(m_totalFlow / flowsheet.m_maxStreamFlow * thickness) + 1;
			double[] slices = new double[m_flowrate.Length];
			double total = 0;
			for (int i = 0; i < m_flowrate.Length - 1; i++)
			{
				slices[i] = (int)(m_flowrate[i] / m_totalFlow * 360);
				total += slices[i];
				
			}
			slices[m_flowrate.Length - 1] = 360 - total; //for undefined components
			return new PieChart(radius, slices, orientation, m_ID);
		}

		/// <summary>	
		/// Map world coordinates to mesh coordinate system.
		/// </summary>
		internal override void MapToMesh(Pfsenv env, Mesh mesh)
		{
			if (!IsVisible(env)) return;
			// The first vector sets the start point; each later vector gets the running point by
			// reference, so one call can pass a position on to the next.
			double x0 = 0, y0 = 0;
			bool bFirst = true;
			foreach (Vector v in m_Route[m_nIndex])
			{
				if (bFirst)
				{
					x0 = v.m_X;
					y0 = v.m_Y;
					bFirst = false;
					continue;
				}
				v.MapToMesh(mesh, ref x0, ref y0);
			}
		}

		#endregion

		/// <summary>
		/// True for a split stream (it has a base) or for a stream that has split streams.
		/// </summary>
		public bool IsComposite()
		{
			if (m_baseStream != null)
				return true;
			if (m_splitStreams != null && m_splitStreams.Count > 0)
				return true;
			return false;
		}

		#region move

		/// <summary>
		/// Moves the picked segment across its own direction. vectors[0] and vectors[1] are its two
		/// ends, and vectors[1] must belong to the stream that moves, so other calls are handed on
		/// to that owner.
		/// </summary>
		public virtual void Move(Flowsheet flowsheet, int dx, int dy, ref List<Vector> vectors, ref List<string> moved)
		{
			if (!object.ReferenceEquals(vectors[1].m_owner, this))
			{
				vectors[1].m_owner.Move(flowsheet, dx, dy, ref vectors, ref moved);
				return;
			}
			flowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null,
				"Move " + GetID());
			flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Move, this);

			// The two ends are on different streams, so the segment passes through one or more
			// tees. Each stream, tee and branch along the chain is shifted by the same amount.
			if (!object.ReferenceEquals(vectors[0].m_owner, vectors[1].m_owner))
			{
				double wcdx, wcdy;
				flowsheet.Env.DvcToWcDelta(dx, out wcdx);
				flowsheet.Env.DvcToWcDelta(dy, out wcdy);
				Vector v1 = vectors[1];
				Vector v0 = vectors[0];
				// Equal device Y means the segment is horizontal and moves by dy; otherwise it
				// moves by dx.
				bool bHorizontalStream = v1.m_nY == v0.m_nY;
				
				// An end marked 't' or 'r' is fixed to a port unless port 0 is missing or has a
				// block name. In that case a copy with 'x' or 'y' is inserted and moved instead,
				// and the original stays where it was.
				if (v1.m_cAttrib == 't' || v1.m_cAttrib == 'r')
				{
					if (m_pPort[0] == null || m_pPort[0].m_BlockName != null)
					{
						// add a new vector
						Vector v = new Vector(v1);
						v.m_cAttrib = v.m_orientation == 1 ? 'x' : 'y';
						v.m_cPortAttrib = v.m_cAttrib;
						m_Route[0].Insert(1, v);
						v.ToDvc(flowsheet.Env);
						v1 = v;
					}
				}
				if (bHorizontalStream)
					v1.m_nY += dy;
				else
					v1.m_nX += dx;
				v1.ToWc(flowsheet.Env);

				Stream stream1 = this;
				Stream stream2 = null;
				// Goes downstream one tee at a time: move the end of stream1, the tee, the start
				// of the next stream, and any branch ends on the tee. It stops when the next
				// stream owns vectors[0].
				while (true)
				{
					Vector v2 = stream1.GetEndVector(1);
					if (bHorizontalStream)
						v2.m_nY += dy;
					else
						v2.m_nX += dx;
					v2.ToWc(flowsheet.Env);
					Tee tee = (Tee)stream1.m_pPort[1].Port.Block;
					// The tee moves by a world delta, and the vertical delta passed to it is
					// negated.
					flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Move, tee);
					// move tee
					if (bHorizontalStream)
						tee.Move(flowsheet, 0, -wcdy, false, true);
					else
						tee.Move(flowsheet, wcdx, 0, false, true);
					moved.Add(tee.GetID());

					stream2 = tee.OutletStream(0);
					flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Move, stream2);
					Vector v3 = stream2.m_Route[0][0];
					if (bHorizontalStream)
						v3.m_nY += dy;
					else
						v3.m_nX += dx;
					v3.ToWc(flowsheet.Env);
					moved.Add(stream2.GetID());

					// A tee with a second outlet also has the start of its branch stream shifted.
					if (tee.Outlets > 1)
					{
						Stream branch = tee.BranchStream(1);
						if (branch != null)
						{
							Vector v5 = branch.m_Route[0][0];
							if (bHorizontalStream)
								v5.m_nY += dy;
							else
								v5.m_nX += dx;
							v5.ToWc(flowsheet.Env);
							branch.UpdateRegion(flowsheet);
							branch.UpdateRoute(false);
							moved.Add(branch.GetID());
						}
					}
					// A tee with a second inlet also has the end of its incoming branch shifted.
					if (tee.Inlets > 1)
					{
						Stream branch = tee.BranchStream(0);
						if (branch != null)
						{
							flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Move, branch);
							Vector v5 = branch.GetEndVector(1);
							if (bHorizontalStream)
								v5.m_nY += dy;
							else
								v5.m_nX += dx;
							v5.ToWc(flowsheet.Env);
							branch.UpdateRegion(flowsheet);
							branch.UpdateRoute(false);
							moved.Add(branch.GetID());
						}
					}
					stream1.DefaultLabelLoc(flowsheet.Env, 0);

					if (object.ReferenceEquals(v0.m_owner, stream2))
						break;
					stream1 = stream2;
				}
				if (v0.m_cAttrib == 't' || v0.m_cAttrib == 'r')
				{
					if (m_pPort[1] == null || m_pPort[1].m_BlockName != null)
					{
						// add a new vector
						Vector v = new Vector(v0);
						v.m_cAttrib = v.m_orientation == 1 ? 'x' : 'y';
						v.m_cPortAttrib = v.m_cAttrib;
						v0.m_owner.m_Route[0].Insert(1, v);
						v.ToDvc(flowsheet.Env);
						v0 = v;
					}
				}
				if (bHorizontalStream)
					v0.m_nY += dy;
				else
					v0.m_nX += dx;
				v0.ToWc(flowsheet.Env);
				if (stream2 != null)
					stream2.DefaultLabelLoc(flowsheet.Env, 0);
			}
			else
			{
				// Both ends are on this stream. Terminal ends get the same copy treatment, one
				// inserted before the last vector and one at index 1.
				Vector v0 = vectors[0];
				Vector v1 = vectors[1];
				if (v0.m_cAttrib == 't' || v0.m_cAttrib == 'r')
				{
					if (m_pPort[1] == null || m_pPort[1].m_BlockName != null)
					{
						// add a new vector
						Vector v = new Vector(v0);
						v.m_cAttrib = v.m_orientation == 1 ? 'x' : 'y';
						v.m_cPortAttrib = v.m_cAttrib;
						m_Route[0].Insert(m_Route[0].Count - 1, v);
						v.ToDvc(flowsheet.Env);
						v0 = v;
					}
				}
				if (v1.m_cAttrib == 't' || v1.m_cAttrib == 'r')
				{
					if (m_pPort[0] == null || m_pPort[0].m_BlockName != null)
					{
						// add a new vector
						Vector v = new Vector(v1);
						v.m_cAttrib = v.m_orientation == 1 ? 'x' : 'y';
						v.m_cPortAttrib = v.m_cAttrib;
						m_Route[0].Insert(1, v);
						v.ToDvc(flowsheet.Env);
						v1 = v;
					}
				}
				// The axis is chosen from world extent: ends (0,5) and (10,5) differ less in Y
				// than in X, so the segment is horizontal and both ends move by dy.
				if (Math.Abs(v0.m_Y - v1.m_Y) < Math.Abs(v0.m_X - v1.m_X))
				{
					v0.m_nY += dy;
					v1.m_nY += dy;
				}
				else
				{
					v0.m_nX += dx;
					v1.m_nX += dx;
				}
				v0.ToWc(flowsheet.Env);
				v1.ToWc(flowsheet.Env);
				FixRoute(flowsheet.Env);
			}
			// The label position is the base point plus the label offset, changed to device
			// coordinates before the box is rebuilt.
			int x1, y1;
			flowsheet.Env.WcToDvc(m_bx[m_nIndex] + m_labx[m_nIndex],
				m_by[m_nIndex] + m_laby[m_nIndex], out x1, out y1);
			LabelBox(null, m_nIndex, flowsheet.Env, x1, y1);
			FixAttachmentLoc(flowsheet.Env, false, false, false);
			if (m_splitStreams != null)
			{
				foreach (Stream stream in m_splitStreams)
					stream.FixAttachmentLoc(flowsheet.Env, false, false, false);
			}
			foreach (Annotation ann in m_annotations)
				ann.Move();
			// The group closes before the region and route are refreshed. The moved stream's ID is
			// added last, after any tees and branches.
			flowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd);
			UpdateRegion(flowsheet);
			if (m_splitStreams != null)
			{
				foreach (Stream stream in m_splitStreams)
					stream.UpdateRegion(flowsheet);
			}
			UpdateRoute(false);
			moved.Add(GetID());
		}

		/// <summary>
		/// Moves picked vertices to the device point (x,y). A nonzero streamindex is a 1-based
		/// split stream number, and an out-of-range number does nothing.
		/// </summary>
		public virtual void Move(Flowsheet flowsheet, int x, int y, int index, int index2, int streamindex, ref List<string> moved)
		{
			if (streamindex != 0)
			{
				if (streamindex <= m_splitStreams.Count)
					m_splitStreams[streamindex - 1].Move(flowsheet, x, y, index, index2, 0, ref moved);
				return;
			}
			flowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.GroupBegin, null,
				"Move " + GetID());
			flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.Move, this);

			m_pickedVector[0] = m_Route[m_nIndex][index];
			// An index2 outside the route means only one vertex is dragged.
			if (index2 < 0 || index2 >= m_Route[m_nIndex].Count)
				m_pickedVector[1] = null;
			else
				m_pickedVector[1] = m_Route[m_nIndex][index2];
			MoveStream(flowsheet.Env, x, y);
			int x1, y1;
			flowsheet.Env.WcToDvc(m_bx[m_nIndex] + m_labx[m_nIndex],
				m_by[m_nIndex] + m_laby[m_nIndex], out x1, out y1);
			LabelBox(null, m_nIndex, flowsheet.Env, x1, y1);
			foreach (Annotation ann in m_annotations)
				ann.Move();
			flowsheet.AddToHistory(HistoryCode.Group, HistorySubcode.GroupEnd);
			UpdateRoute(false);
			moved.Add(GetID());
		}
		#endregion

		#region shift
		/// <summary>
		/// Moves the whole route. The offset is (x,y) in device units unless fx and fy give a world
		/// delta. A zero device offset skips the delta entirely and only refreshes device
		/// coordinates.
		/// </summary>
		public virtual void Shift(Flowsheet flowsheet, int x, int y, float fx = float.NaN, float fy = float.NaN)
		{
			int x1, y1;

			if (x != 0 || y != 0)
			{
				float dx = 0, dy = 0;
				// The base point is changed to device coordinates, offset, and changed back; the
				// world delta is the difference, so the route follows the same rounding.
				if (float.IsNaN(fx))
				{
					flowsheet.Env.WcToDvc(m_bx[0], m_by[0], out x1, out y1);
					float fx1, fy1;
					flowsheet.Env.DvcToWc(x1 + x, y1 + y, out fx1, out fy1);
					dx = fx1 - m_bx[0]; dy = fy1 - m_by[0];
					m_bx[0] = fx1; m_by[0] = fy1;
				}
				else
				{
					dx = fx; dy = fy;
					m_bx[0] += dx; m_by[0] += dy;
				}

				// Each vertex gets the world delta and then new device coordinates.
				foreach (Vector v in m_Route[m_nIndex])
				{
					v.m_X += dx; v.m_Y += dy;
					v.ToDvc(flowsheet.Env);
				}
				// Edges move their texts directly; other streams place the label again and refit
				// attachments.
				if (!(this is Edge))
				{
					if (m_labx[m_nIndex] == 0 && m_laby[m_nIndex] == 0)
						DefaultLabelLoc(flowsheet.Env, m_nIndex);
					else
						FixLabelLoc(flowsheet.Env);
					FixAttachmentLoc(flowsheet.Env, true, false, false);
				}
				else
					ShiftTextLoc(dx, dy);

				// Only an edge without a base stream applies the position delta.
				if (this is Edge && m_baseStream == null)
					UpdatePositionDelta(dx, dy);
			}
			else
			{
				// Nothing moves; device coordinates are rebuilt from world coordinates, which is
				// enough after the view changes.
				foreach (Vector v in m_Route[m_nIndex])
					v.ToDvc(flowsheet.Env);
				FixAttachmentLoc(flowsheet.Env, false, x == 0 && y == 0, false);
			}

			flowsheet.Env.WcToDvc(m_bx[m_nIndex] + m_labx[m_nIndex],
				m_by[m_nIndex] + m_laby[m_nIndex], out x1, out y1);
			LabelBox(null, m_nIndex, flowsheet.Env, x1, y1);
			foreach (Annotation ann in m_annotations)
				ann.Move();
			UpdateRegion(flowsheet);
			UpdateRoute(false);
		}

		#endregion

		#region move label
		/// <summary>
		/// The label offset is stored relative to the base point m_bx[0]/m_by[0]. The history entry
		/// is written even when the position is not accepted.
		/// </summary>
		public override void MoveLabel(Flowsheet flowsheet, float bx, float by, int index)
		{
			flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.MoveLabel, this);

			// For a Hysys block the point is taken as it is, without snapping it to the line.
			if (m_bHysysBlock)
			{
				m_labx[0] = bx - m_bx[0];
				m_laby[0] = by - m_by[0];
				UpdateRegion(flowsheet);
				return;
			}

			int x, y;
			flowsheet.Env.WcToDvc(bx, by, out x, out y);
			float bxx = 0, byy = 0;
			int lindex;
			// Other streams project the point onto the route; a point off the stream leaves the
			// offset unchanged.
			if (GetLocationOnStream(x, y, ref bxx, ref byy, out lindex))
			{
				m_labx[0] = bxx - m_bx[0];
				m_laby[0] = byy - m_by[0]; 
				UpdateRegion(flowsheet);
			}
		}

		/// <summary>
		/// Unlike the label, the attachment stores an absolute world position for the active route,
		/// and only when the point projects onto the stream.
		/// </summary>
		public void MoveAttachment(Flowsheet flowsheet, float bx, float by)
		{
			flowsheet.AddToHistory(HistoryCode.Move, HistorySubcode.MoveAttachment, this);

			int x, y;
			flowsheet.Env.WcToDvc(bx, by, out x, out y);
			float bxx = 0, byy = 0;
			int lindex;
			if (GetLocationOnStream(x, y, ref bxx, ref byy, out lindex))
			{
				m_attachx[m_nIndex] = bxx;
				m_attachy[m_nIndex] = byy;
			}
		}
		#endregion move label

		#region move stream
		/// <summary>
		/// Snaps the target to the world grid, then drags each picked vertex (m_pickedVector) along
		/// with its segment. Each one needs a previous vertex, so index 0 cannot be picked.
		/// </summary>
		private void MoveStream(Pfsenv env, int x, int y)
		{
			float bx, by;
			env.SnapToWc(x, y, out bx, out by);

			for (int n = 0; n < 2; n++)
			{
				if (m_pickedVector[n] != null)
				{
					int index = m_Route[m_nIndex].IndexOf(m_pickedVector[n]);
					Vector v1, v2;
					v1 = m_Route[m_nIndex][index - 1];
					v2 = m_pickedVector[n];
					// A picked end marked 't' gets a copy inserted before it, and the copy is the
					// one moved.
					if (v2.m_cAttrib == 't')
					{
						if (m_pPort[1] == null || m_pPort[1].m_BlockName != null)
						{
							// add a new vector
							Vector v = new Vector(v2);
							v.m_cAttrib = v.m_orientation == 1 ? 'x' : 'y';
							v.m_cPortAttrib = v.m_cAttrib;
							m_Route[m_nIndex].Insert(index, v);
							v.ToDvc(env);
							v2 = v;
						}
					}
					else if (index + 1 < m_Route[m_nIndex].Count)
					{
						// When the next vertex has the same orientation, a vertex with the other
						// orientation is inserted after it. 3 - orientation swaps 1 and 2, so the
						// route keeps a turn.
						Vector v3 = m_Route[m_nIndex][index + 1];
						if (v2.m_orientation == v3.m_orientation)
						{
							Vector v = new Vector(v2);
							v.m_orientation = 3 - v2.m_orientation;
							v.m_cAttrib = v.m_orientation == 1 ? 'x' : 'y';
							v.m_cPortAttrib = v.m_cAttrib;
							m_Route[m_nIndex].Insert(index + 1, v);
							v.ToDvc(env);
						}
					}
					// Orientation 1 moves the Y coordinate. The previous vertex follows if it is a
					// free orientation-2 point, or a terminal on a port 0 with no block name;
					// otherwise a new 'y' vertex is inserted at its X.
					if (v2.m_orientation == 1)
					{
						v2.m_Y = by;
						if (v1.m_orientation == 2 && v1.m_cAttrib != 't' && v1.m_cAttrib != 'r' ||
								(v1.m_cAttrib == 't' || v1.m_cAttrib == 'r') &&
								(m_pPort[0] != null && m_pPort[0].m_BlockName == null))
						{
							v1.m_Y = by;
							v1.ToDvc(env);
						}
						else
						{
							Vector v = new Vector((float)v1.m_X, by, 'y');
							m_Route[m_nIndex].Insert(index, v);
							v.ToDvc(env);
						}
					}
					else if (v2.m_orientation == 2)
					{
						v2.m_X = bx;
						if (v1.m_orientation == 1 && v1.m_cAttrib != 't' && v1.m_cAttrib != 'r' ||
							(v1.m_cAttrib == 't' || v1.m_cAttrib == 'r') &&
							(m_pPort[0] != null && m_pPort[0].m_BlockName == null))
						{
							v1.m_X = bx;
							v1.ToDvc(env);
						}
						else
						{
							Vector v = new Vector(bx, (float)v1.m_Y, 'x');
							m_Route[m_nIndex].Insert(index, v);
							v.ToDvc(env);
						}
					}
					v2.ToDvc(env);
				}
			}
			// After the vertex edits, the route is optimized and the label is placed again: the
			// default spot when no offset is stored, otherwise FixLabelLoc.
			OptimizeRoute();
			if (m_labx[m_nIndex] == 0 && m_laby[m_nIndex] == 0)
				DefaultLabelLoc(env, m_nIndex);
			else
				FixLabelLoc(env);
			FixAttachmentLoc(env, false, false, false);
		}

		/// <summary>
		/// Connects each end whose StrConn has no Port yet, passing the end vector and its
		/// neighbour. A non-empty route must hold at least two vectors. VerifyRoute runs only if a
		/// connection was made.
		/// </summary>
		public void ConnectPorts(Flowsheet flowsheet)
		{
			if (m_Route[0].Count == 0)
				return;
			bool bModified = false;
			for (int i = 0; i < 2; i++)
			{
				if (m_pPort[i] != null && m_pPort[i].Port == null)
				{
					if (i == 0)
					{
						Vector v0 = m_Route[0][0];
						Vector v1 = m_Route[0][1];
						// For the inlet end the neighbour goes third; for the outlet end it goes
						// second.
						if (m_pPort[i].Connect(flowsheet, v0, null, v1))
							bModified = true;
					}
					else
					{
						Vector v0 = m_Route[0][m_Route[0].Count - 1];
						Vector v1 = m_Route[0][m_Route[0].Count - 2];
						if (m_pPort[i].Connect(flowsheet, v0, v1, null))
							bModified = true;
					}
				}
			}
			if (bModified)
				VerifyRoute();
		}

		/// <summary>
		/// Marks the end vector of the main route with the port attribute and 'r', then connects
		/// that side.
		/// </summary>
		internal void ConnectTerminalPort(int side, Port port)
		{
			if (m_Route[0].Count == 0)
				return;
			Vector v;
			if (side == 0)
				v = m_Route[0][0];
			else
				v = m_Route[0][m_Route[0].Count - 1];
			v.SetPortAttrib(port.Attrib, 'r');
			m_pPort[side].Connect(port, -1);
		}

		/// <summary>
		/// Moves the end on the given side onto the port and connects it. On the main route the
		/// terminal flags change first: a terminal block adds its flags, BOTH drops the reconnected
		/// side, and a value equal to side + 1 becomes NOTERMINAL.
		/// </summary>
		public void Reconnect(int side, Block block, Port port)
		{
			if (m_nIndex == 0)
			{
				if (block.m_nTerminal != 0)
					m_nTerminal |= block.m_nTerminal;
				else if (m_nTerminal == (int)StreamTerminal.BOTH)
				{
					if (side == 0)
						m_nTerminal = (int)StreamTerminal.OUT;
					else
						m_nTerminal = (int)StreamTerminal.IN;
				}
				else if (m_nTerminal == side + 1)
					m_nTerminal = (int)StreamTerminal.NOTERMINAL;
			}
			float x, y;
			port.GetLocation(out x, out y, false);
			Vector end = GetEndVector(side); // end == 0 means route[0][0]
			end.SetPortAttrib(port.Attrib, 'r');
			end.m_X = x;
			end.m_Y = y;
			Vector end2 = GetEndVector(1 - side);
			// When the new end is in line with the far end (within 1e-5 on either axis), all inner
			// vertices are removed and a two-point route is left for the reroute.
			if (m_Route[0].Count > 2)
			{
				if (Math.Abs(y - end2.m_Y) < 0.00001 ||
					Math.Abs(x - end2.m_X) < 0.00001)
				{
					m_Route[0].RemoveRange(1, m_Route[0].Count - 2);
				}
			}
			m_bNeedReroute = true;
			// A route other than the main one uses port slot m_nIndex + 1, created when first
			// needed, and side is not used there.
			if (m_nIndex != 0)
			{
				if (m_pPort[m_nIndex + 1] == null) // user type
					m_pPort[m_nIndex + 1] = new StrConn(this, m_nIndex - 1);
				m_pPort[m_nIndex + 1].Connect(port, -1);
			}
			else
				m_pPort[side].Connect(port, -1);

			// With ACS records on both sides, a stream end with no record is connected in ACS.
			// That is the source for side 0, which becomes the block's outlet. Notifications are
			// held during the call.
			if (AcsStream != null && block.AcsBlock != null)
			{
				var notifyAcs = ((AcsBaseRecord)block.AcsBlock).Top as AspenTech.Adb.Interfaces.IAdbTopNotify;
				if (side == 0)
				{
					if (((AcsBaseRecord)AcsStream.Source).Record == null)
					{
						m_bOnAdsDisconnect = true;
						// Hold event queue in AcsTop
						notifyAcs.PushHoldNotifies();
						block.AcsBlock.ConnectOutlet(port.IconPortName, AcsStream);
						// Disable hold event queue in AcsTop
						notifyAcs.PopHoldNotifies();
					}
				}
				else
				{
					if (((AcsBaseRecord)AcsStream.Destination).Record == null)
					{
						m_bOnAdsDisconnect = true;
						// Hold event queue in AcsTop
						notifyAcs.PushHoldNotifies();
						block.AcsBlock.ConnectInlet(port.IconPortName, AcsStream);
						// Disable hold event queue in AcsTop
						notifyAcs.PopHoldNotifies();
					}
				}
			}
		}

		/// <summary>
		/// Side 0 gives the first vector of the active route, and any other value gives the last.
		/// </summary>
		public Vector GetEndVector(int side)
		{
			Vector v;
			if (side == 0)
				v = m_Route[m_nIndex][0];
			else
				v = m_Route[m_nIndex][m_Route[m_nIndex].Count - 1];
			return v;
		}

		/// <summary>
		/// Returns the vertex next to an end. If it lies on the end within 1e-4 and the route has
		/// more than two vertices, the one after it is returned.
		/// </summary>
		public Vector GetSecondEndVector(int side) // in real space
		{
			Vector v1, v2;
			if (side == 0)
			{
				v2 = m_Route[m_nIndex][0];
				v1 = m_Route[m_nIndex][1];
			}
			else
			{
				v2 = m_Route[m_nIndex][m_Route[m_nIndex].Count - 1];
				v1 = m_Route[m_nIndex][m_Route[m_nIndex].Count - 2];
			}
			if (Math.Abs(v2.m_X - v1.m_X) < 0.0001 && Math.Abs(v2.m_Y - v1.m_Y) < 0.0001
				&& m_Route[m_nIndex].Count > 2)
			{
				if (side == 0)
					v1 = m_Route[m_nIndex][2];
				else
					v1 = m_Route[m_nIndex][m_Route[m_nIndex].Count - 3];
			}
			return v1;
		}

		/// <summary>
		/// Joins an adjoining terminal stream at a matching IN/OUT pair. The other stream's end
		/// vector is added before or after this route, and that port is taken over.
		/// </summary>
		public void MergeStream(Flowsheet flowsheet, Stream stream)
		{
			flowsheet.AddToHistory(HistoryCode.Connect, HistorySubcode.Merge, this);
			flowsheet.AddToHistory(HistoryCode.Connect, HistorySubcode.Merge, stream, null, true);

			if ((m_nTerminal & (int)StreamTerminal.IN) != 0
				&& (stream.m_nTerminal & (int)StreamTerminal.OUT) != 0)
			{
				m_Route[0].Insert(0, stream.m_Route[0][0]);
				m_pPort[0].Reconnect(stream.m_pPort[0]);
			}
			else if ((m_nTerminal & (int)StreamTerminal.OUT) != 0
				&& (stream.m_nTerminal & (int)StreamTerminal.IN) != 0)
			{
				m_Route[0].Add(stream.m_Route[0][stream.m_Route[0].Count - 1]);
				m_pPort[1].Reconnect(stream.m_pPort[1]);
			}
			// The terminal state is cleared even when no pair matched.
			m_nTerminal = (int)StreamTerminal.NOTERMINAL;
		}

		/// <summary>
		/// Joins only when this route's last device point equals the start of from. The shared
		/// vertex becomes from's object, and from's vectors are added by reference, not copied.
		/// </summary>
		public void MergeRoute(Stream from)
		{
			Vector v1 = m_Route[0][m_Route[0].Count - 1];
			Vector v2 = from.m_Route[0][0];
			if (v1.m_nX == v2.m_nX && v1.m_nY == v2.m_nY)
			{
				m_Route[0].Remove(v1);
				for (int cnt = from.m_Route[0].Count, i = 1; i < cnt; i++)
				{
					Vector v3 = from.m_Route[0][i];
					m_Route[0].Add(v3);
				}
			}
		}

		/// <summary>
		/// With restore, texts that this stream already holds are removed from the other stream's
		/// list. Otherwise every text moves to this stream and the source list is emptied.
		/// </summary>
		public void TransferAnnotations(Stream stream, bool restore)
		{
			if (stream.m_texts != null)
			{
				if (restore)
				{
					for (int i = stream.m_texts.Count - 1; i >= 0; i--)
					{
						Text text = stream.m_texts[i];
						if (m_texts.Contains(text))
							stream.m_texts.Remove(text);
					}
				}
				else
				{
					foreach (Text text in stream.m_texts)
					{
						m_texts.Add(text);
						if (stream.KBaseRoot != null)
							stream.KBaseRoot.RemoveChild(text.KBaseRoot);

						m_parent.AddToHistory(HistoryCode.Change, HistorySubcode.ChangeOwner, text);
						m_parent.AddToHistory(HistoryCode.Change, HistorySubcode.ChangeOwner, this, null, true);
						double fx, fy;
						text.GetLocation(out fx, out fy);
						int x, y;
						m_parent.Env.WcToDvc((float)fx, (float)fy, out x, out y);
						float bx = 0, by = 0;
						int mindex;
						// The text position is projected onto the source stream's route. When that
						// fails, the text is still in m_texts, but its owner and location are not
						// changed.
						if (stream.GetLocationOnStream(x, y, ref bx, ref by, out mindex))
						{
							text.ChangeOwner(this, false);
							text.SetLocation(m_parent, bx, by, false);
						}
					}
					stream.m_texts.Clear();
				}
			}
			// Runs in both modes, even when the other stream has no texts.
			UpdateKBaseXml("annotations");
		}

		/// <summary>
		/// Adds all the other stream's split streams and tees here and points them back at this
		/// stream. Without delete, both streams keep the same objects in their lists.
		/// </summary>
		public void TransferSplitStreams(Stream stream, bool delete)
		{
			if (stream.m_splitStreams != null)
			{
				if (m_splitStreams == null)
					m_splitStreams = new List<Stream>();
				foreach (Stream split in stream.m_splitStreams)
				{
					m_splitStreams.Add(split);
					split.m_baseStream = this;
				}
				if (delete)
				{
					stream.m_splitStreams.Clear();
					stream.m_splitStreams = null;
				}
			}
			if (stream.m_tees != null)
			{
				if (m_tees == null)
					m_tees = new List<Tee>();
				foreach (Tee tee in stream.m_tees)
				{
					m_tees.Add(tee);
					tee.Owner = this;
					tee.Update();
				}
				if (delete)
				{
					stream.m_tees.Clear();
					stream.m_tees = null;
				}
			}
		}

		/// <summary>
		/// Takes the split streams and tees that come after split. Example: with splits [A,B,C,D]
		/// and split B, C and D move, along with the tees at indexes 2 and 3. If split is absent,
		/// IndexOf gives -1 and all of them move.
		/// </summary>
		public void TransferSplitStreams(Stream stream, Stream split)
		{
			if (stream.m_splitStreams == null)
				return;
			// When split is the last entry there is nothing after it to move.
			int i = stream.m_splitStreams.IndexOf(split);
			if (i == stream.m_splitStreams.Count - 1)
				return;

			if (m_splitStreams == null)
				m_splitStreams = new List<Stream>();
			for (int n = i + 1; n < stream.m_splitStreams.Count; n++)
			{
				Stream split1 = stream.m_splitStreams[n];
				m_splitStreams.Add(split1);
				split1.m_baseStream = this;
			}
			for (int n = stream.m_splitStreams.Count - 1; n > i; n--)
			{
				Stream split1 = stream.m_splitStreams[n];
				stream.m_splitStreams.Remove(split1);
			}
			if (m_tees == null)
				m_tees = new List<Tee>();

			for (int n = i + 1; n < stream.m_tees.Count; n++)
			{
				Tee tee = stream.m_tees[n];
				m_tees.Add(tee);
				tee.Owner = this;
				tee.Update();
			}
			for (int n = stream.m_tees.Count - 1; n > i; n--)
			{
				Tee tee = stream.m_tees[n];
				stream.m_tees.Remove(tee);
			}
		}

		/// <summary>
		/// Undoes a transfer: entries this stream holds are removed from the other stream, and
		/// lists left empty become null. Update runs on every tee still in that list.
		/// </summary>
		public void RestoreSplitStreams(Stream stream)
		{
			if (stream.m_splitStreams != null)
			{
				for (int i = stream.m_splitStreams.Count - 1; i >= 0; i--)
				{
					Stream split = stream.m_splitStreams[i];
					if (m_splitStreams != null && m_splitStreams.Contains(split))
						stream.m_splitStreams.Remove(split);
				}
				if (stream.m_splitStreams.Count == 0)
					stream.m_splitStreams = null;
			}
			if (stream.m_tees != null)
			{
				for (int i = stream.m_tees.Count - 1; i >= 0; i--)
				{
					Tee tee = stream.m_tees[i];
					if (m_tees != null && m_tees.Contains(tee))
						stream.m_tees.Remove(tee);
					tee.Update();
				}
				if (stream.m_tees.Count == 0)
					stream.m_tees = null;
			}
		}

		#endregion

		#region tee
		/// <summary>
		/// Keeps tees in flow order on the base stream. A new tee goes before the tee whose
		/// upstream stream is the new tee's downstream stream; otherwise it is added at the end.
		/// </summary>
		public void AddTee(Tee tee)
		{
			if (m_baseStream != null)
			{
				m_baseStream.AddTee(tee);
				return;
			}
			// A stream without split streams keeps no tees.
			if (m_splitStreams == null)
				return;
			if (m_tees == null)
				m_tees = new List<Tee>();

			if (m_tees.Count == 0)
			{
				m_tees.Add(tee);
				return;
			}

			bool bInserted = false;
			Stream from = tee.GetStream(0); // stream before
			Stream to = tee.GetStream(1);
			for (int i = 0; i < m_tees.Count; i++)
			{
				Tee tee1 = m_tees[i];
				if (Object.ReferenceEquals(to, tee1.GetStream(0)))
				{
					m_tees.Insert(i, tee);
					bInserted = true;
					break;
				}
				if (i == m_tees.Count - 1
					&& Object.ReferenceEquals(from, tee1.GetStream(1)))
				{
					m_tees.Add(tee);
					bInserted = true;
					break;
				}
			}
			if (!bInserted)
				m_tees.Add(tee);
		}

		/// <summary>
		/// Passed up to the base. An empty list is set back to null, so a null m_tees means there
		/// are no tees.
		/// </summary>
		public void RemoveTee(Tee tee)
		{
			if (m_baseStream != null)
			{
				m_baseStream.RemoveTee(tee);
				return;
			}
			if (m_tees != null)
			{
				m_tees.Remove(tee);
				if (m_tees.Count == 0)
					m_tees = null;
			}
		}

		#endregion
	}
}
