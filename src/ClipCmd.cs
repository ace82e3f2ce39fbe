/*
 * Lets the user turn an underlay reference's clipping on or off, remove its clip boundary, or draw
 * a new rectangular or polygonal one. ClipCmd.Execute opens the reference for write in one
 * transaction and sends the chosen keyword to a helper. All changes are committed together when
 * the prompt returns. For a new boundary, ClipCmd calls Editor.Drag on ClipJig again and again:
 * the jig's Sampler reads and clamps points, WorldDraw previews them, and ClipCmd reads
 * PromptState after each drag to store the last point and move to the next state.
 */
using System;
using System.Collections;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.AutoCAD.Underlay
{
	/// <summary>
	/// Keeps the reference opened in Execute so the helpers can change it; the helpers work only
	/// while that transaction is open.
	/// </summary>
	internal class ClipCmd
	{		
		Autodesk.AutoCAD.DatabaseServices.UnderlayReference m_Ref;
		Editor m_ed;
		/// <summary>
		/// Used only to format the main prompt text.
		/// </summary>
		string m_underlayExtension;
		
		public ClipCmd()
		{
			// Bound to the document that is active when the command object is built; every prompt
			// goes to that editor.
			m_ed = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;
		}
		
		public void Execute( ObjectId id, string underlayExtension)
		{
			m_underlayExtension = underlayExtension;
						
			// Disposing the transaction without Commit aborts it, so if a prompt throws, every
			// change made to the reference is undone.
			using (Transaction t = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction())
			{
				m_Ref = (UnderlayReference)t.GetObject(id, OpenMode.ForWrite);

				// The finally block removes the highlight even when a prompt throws.
				m_Ref.Highlight();
				try
				{
					ShowMainPrompt();
				}
				finally
				{
					m_Ref.Unhighlight();
				}

				t.Commit();
			}
		}
		
		private void ShowMainPrompt()
		{
			// The extension is formatted into the localized prompt, and NEW is set as the default
			// keyword.
			PromptKeywordOptions opts = new PromptKeywordOptions( "\n" + string.Format(LocalResources.GetString("IDS_CLIP_MAINPROMPT"),m_underlayExtension), "ON OFF DELETE NEW");
			opts.Keywords.Default = "NEW";
			PromptResult result = m_ed.GetKeywords(opts);

			// Any status other than OK, such as a cancel, leaves the reference unchanged.
			if (result.Status == PromptStatus.OK)
			{
				switch (result.StringResult)
				{
				    case "OFF":
					    SetClipBoundary(false);
					    break;
				    case "ON":
					    SetClipBoundary(true);
					    break;
				    case "DELETE":
					    DeleteBoundary();
					    break;
				    case "NEW":
					    CreateNewBoundary();
					    break;
				}
			}
		}
		
		/// <summary>
		/// Unlike OFF, which only hides the clip and keeps the boundary for a later ON, this
		/// removes the boundary points as well.
		/// </summary>
		private void DeleteBoundary()
		{
			
			m_Ref.SetClipBoundary(null);
			m_Ref.IsClipped = false;
		}
		
		private void SetClipBoundary(bool bBoundaryOn)
		{			
			m_Ref.IsClipped = bBoundaryOn;
		}														
		
		/// <summary>
		/// Returns true only for YES; NO, a cancel or any other status gives false, and
		/// CreateNewBoundary then keeps the old boundary.
		/// </summary>
		private bool QueryDeleteOldBoundary()
		{
			PromptKeywordOptions opts = new PromptKeywordOptions( "\n" + LocalResources.GetString("IDS_CLIP_DELETEOLDBOUNDARY"), "YES NO");
			opts.Keywords.Default = "YES";
			PromptResult result = m_ed.GetKeywords(opts);

			if (result.Status == PromptStatus.OK)
			{
				switch (result.StringResult)
				{
					case "YES":
						return true;
					case "NO":
						return false;
				}
			}
			
			return false;
		}
		
		private void CreateNewBoundary()
		{
			
			// An empty boundary array means there is nothing to replace, so the question is
			// skipped.
			if (m_Ref.GetClipBoundary().Length != 0)
			{
				if (QueryDeleteOldBoundary() == false)
					return;
			}

			// turn off the clip boundary so we can pick the boundary pts from the entire drawing
						
			bool wasClipped = m_Ref.IsClipped;
			// wasClipped, taken just above, lets each exit below restore the flag.
			m_Ref.IsClipped = false;
			// Draw runs with the reference opened for read, and write access is restored for the
			// clip changes that follow.
			m_Ref.DowngradeOpen();
			m_Ref.Draw();
			m_Ref.UpgradeOpen();
			
			// get the extents of the underlay and create a jig using the 
			// underlay's plane and transformation matrix
			
			UnderlayDefinition def = (UnderlayDefinition)m_Ref.Database.TransactionManager.TopTransaction.GetObject(m_Ref.DefinitionId, OpenMode.ForRead);

			// The definition is read through the top transaction, the one opened in Execute, so
			// this method must run inside it; its extents bound every point the jig accepts.
			Extents2d extents = def.UnderlayItem.Extents;
			// The plane lets the jig project picks onto the underlay, and the transform maps
			// between world and underlay coordinates in both directions.
			ClipJig jig = new ClipJig(new Plane(m_Ref.Position, m_Ref.Normal),
			                            				m_Ref.Transform,
			                            				extents.MinPoint, 
			                            				extents.MaxPoint);
									
			jig.PromptState = ClipJigState.FirstPoint;
 
			PromptResult result = null;

			// Each Drag returns once the user picks, types a keyword or presses Enter. Sampler may
			// already have changed PromptState during that drag, so the branches below read the
			// state after it returns.
			do
			{
				result = m_ed.Drag(jig);
				
				if (result.Status == PromptStatus.Cancel || result.Status == PromptStatus.Error)
				{
					break;
				}
				else if (jig.PromptState == ClipJigState.FirstPoint) 
				{
					// Reached when a point was picked at the first prompt, which makes that point
					// a rectangle's first corner; a keyword would already have moved the state to
					// Polygon or Rectangle.
					jig.PromptState = ClipJigState.Rectangle2nd;
					jig.AddPoint(jig.LastPoint);
				}
				else if (jig.PromptState == ClipJigState.Rectangle2nd)
				{
					// Any result other than cancel or error takes the current LastPoint as the
					// opposite corner and ends the loop; corners (1,1) then (5,3) give Points
					// [(1,1),(5,3)].
					jig.AddPoint(jig.LastPoint);
					jig.PromptState = ClipJigState.Done;
				}				
				else if ((result.Status != PromptStatus.Keyword) && 
					    (result.Status != PromptStatus.None) &&
					    (jig.PromptState != ClipJigState.Done))
				{
					// Polygon and Rectangle states arrive here. Keywords and Enter are handled
					// inside Sampler and add no point, and a Done set by CLOSE or Enter ends the
					// loop without an extra point.
					jig.AddPoint(jig.LastPoint);
					
					if (jig.PromptState == ClipJigState.Rectangle)
					{
					    // After a rectangle's first corner, the next drag asks for the opposite
					    // corner.
					    jig.PromptState = ClipJigState.Rectangle2nd;
					}
				}
			} while(jig.PromptState != ClipJigState.Done);

			// Cancel restores the previous clip flag, and so do points that make no boundary; an
			// Error status falls through and tries to set whatever points were collected.
			if (result.Status == PromptStatus.Cancel)
			{			
				m_Ref.IsClipped = wasClipped;
				return;
			}
			
			try
			{
				m_Ref.SetClipBoundary(jig.Points);
				m_Ref.IsClipped = true;
			}
			catch(Autodesk.AutoCAD.Runtime.Exception)
			{
				m_ed.WriteMessage("\n" + LocalResources.GetString("ERR_INVALIDCLIPBOUNDARY"));
				m_Ref.IsClipped = wasClipped;
			}
		}
	}
	
	// ----------
	
	internal class ClipJig : DrawJig
	{
		/// <summary>
		/// Shared with ClipCmd through PromptState; both Sampler and the command loop change it.
		/// </summary>
		private ClipJigState m_state;
		private Plane m_plane;
		/// <summary>
		/// Accepted vertices as boxed Point2d values in underlay coordinates, kept in pick order.
		/// </summary>
		private ArrayList m_points = new ArrayList();
		/// <summary>
		/// Latest clamped cursor sample; it is the rubber-band end in previews, and ClipCmd copies
		/// it into the list.
		/// </summary>
		private Point2d m_curPoint = new Point2d(0.0, 0.0);
		
		/// <summary>
		/// Corners of the underlay extents; UL and LR are derived in the constructor.
		/// </summary>
		private Point2d m_LL;
		private Point2d m_LR;
		private Point2d m_UR; 
		private Point2d m_UL;
		private Matrix3d m_xform;
		private Matrix3d m_invXform;
		
		public ClipJig(Plane plane, Matrix3d xform, Point2d lowerLeftCorner, Point2d upperRightCorner)
		{
			m_plane = plane;
			m_xform = xform;
			// The inverse is computed once here and used by Get2dPoint for every sample.
			m_invXform = xform.Inverse();
			m_LL = lowerLeftCorner;
			m_UR = upperRightCorner;

			// Example: LL (0,0) and UR (10,5) give UL (0,5) and LR (10,0).
			m_UL = new Point2d(m_LL.X, m_UR.Y);
			m_LR = new Point2d(m_UR.X, m_LL.Y);
		}
		
		private Point2d Get2dPoint(Point3d pt)
		{
			// The pick is dropped perpendicularly onto the underlay plane and then moved into
			// underlay coordinates; Z is discarded.
			pt = pt.OrthoProject(m_plane);
			pt = pt.TransformBy(m_invXform);

			return new Point2d(pt.X, pt.Y);
		}

		public void AddPoint(Point2d pt)
		{
			m_points.Add(pt);
		}

		public Point2d LastPoint
		{
			get {return m_curPoint;}
			set {m_curPoint = value;}	
		}
		
		public ClipJigState PromptState
		{
			get {return m_state;}
			set {m_state = value;}
		}

		public Point2d[] Points
		{
			get
			{
				// Copies the list into a new array on every read, so callers get a snapshot that
				// cannot change the list.
				Point2d[] pts = new Point2d[m_points.Count];
				m_points.CopyTo(pts, 0);
				return pts;
			}
		}

	    /// <summary>
	    /// Clamps a sample to the extents rectangle. Points inside pass through, points in a corner
	    /// region snap to that corner, and the rest keep one coordinate and pin the other to the
	    /// nearest edge. With extents (0,0)-(10,5), (12,7) gives (10,5) and (-3,2) gives (0,2). The
	    /// tests assume m_LL lies below and to the left of m_UR.
	    /// </summary>
	    private Point2d GetPoint(Point3d Pt3d)
		{
			Point2d Pt = Get2dPoint(Pt3d);

		    // Inside extents area

			if ((Pt.X >= m_LL.X && Pt.X <= m_UR.X) && (Pt.Y >= m_LL.Y && Pt.Y <= m_UR.Y))
			    return Pt;

		    // Beyond extents area

		    if((Pt.Y >= m_UL.Y)&&(Pt.X <= m_UL.X)) 
				return m_UL;
			    
			if((Pt.Y >= m_UR.Y)&&(Pt.X >= m_UR.X))
				return m_UR;
		    
			if((Pt.Y <= m_LL.Y)&&(Pt.X <= m_LL.X))
				return m_LL;
			    
			if((Pt.Y <= m_LR.Y)&&(Pt.X >= m_LR.X)) 
				return m_LR;
			    
			if(Pt.X <= m_LL.X)
				return new Point2d(m_LL.X, Pt.Y);
			    
			if(Pt.Y >= m_UR.Y)
				return new Point2d(Pt.X, m_UR.Y);
			    
			if(Pt.X >= m_UR.X)
				return new Point2d(m_UR.X, Pt.Y);
			    
			if(Pt.Y <= m_LL.Y)
				return new Point2d(Pt.X, m_LL.Y);
			    
			return Point2d.Origin;
		} 

		protected override bool WorldDraw(Autodesk.AutoCAD.GraphicsInterface.WorldDraw draw)
		{
			switch (m_state)
			{
				case ClipJigState.Polygon:
					// Draws the picked vertices, then the cursor, then back to the first vertex
					// once two exist; with A and B picked and the cursor at C, the line runs A, B,
					// C, A.
					if (Points.Length > 0)
					{					
						Point3dCollection pts = new Point3dCollection();

						foreach (Point2d pt in Points)
						{
							// Each point is lifted to Z 0 in underlay coordinates and mapped back
							// into world space by the forward transform.
							pts.Add(new Point3d(pt.X, pt.Y, 0.0).TransformBy(m_xform));
						}
						
						pts.Add(new Point3d(LastPoint.X, LastPoint.Y, 0.0).TransformBy(m_xform));

						if (Points.Length >= 2)
						{
							pts.Add(new Point3d(Points[0].X, Points[0].Y, 0.0).TransformBy(m_xform));
						}
						
						draw.Geometry.Polyline(pts, m_plane.Normal, IntPtr.Zero);
					}

					break;
				
				case ClipJigState.Rectangle2nd:
					// Previews the rectangle from the first corner to the cursor: (1,1) with the
					// cursor at (5,3) draws (1,1), (5,1), (5,3), (1,3).
					if (m_points.Count == 1)
					{
						Point3dCollection pts = new Point3dCollection();
						Point2d ptPrev = (Point2d) m_points[0];
						Point2d pt = LastPoint;
						
						pts.Add(new Point3d(ptPrev.X, ptPrev.Y, 0.0).TransformBy(m_xform));
						pts.Add(new Point3d(pt.X, ptPrev.Y, 0.0).TransformBy(m_xform));
						pts.Add(new Point3d(pt.X, pt.Y, 0.0).TransformBy(m_xform));
						pts.Add(new Point3d(ptPrev.X, pt.Y, 0.0).TransformBy(m_xform));

						draw.Geometry.Polygon(pts);
					}
					
					break;

				case ClipJigState.FirstPoint:
				case ClipJigState.Rectangle:
				default:					
					break;
			}
			
			return true;
		}

		protected override SamplerStatus Sampler(JigPrompts prompts)
		{
			JigPromptPointOptions jppo;
			PromptPointResult res = null;
			SamplerStatus ss = SamplerStatus.NoChange;

			switch(m_state)
			{
			    case ClipJigState.FirstPoint:
			        // A picked point leaves the state at FirstPoint, which ClipCmd reads as a
			        // rectangle's first corner; Enter, or any keyword except POLYGONAL, chooses
			        // Rectangle.
			        jppo = new JigPromptPointOptions("\n" + LocalResources.GetString("IDS_CLIP_POLYGONORRECTANGLE"), "POLYGONAL RECTANGULAR");
				    jppo.Keywords.Default = "RECTANGULAR";
					jppo.UserInputControls |= (UserInputControls.NullResponseAccepted | 
					                           UserInputControls.AnyBlankTerminatesInput);   
					
					res = prompts.AcquirePoint(jppo);
					
					if ((res.Status == PromptStatus.Keyword) ||
						(res.Status == PromptStatus.None))
					{
						if (res.StringResult == "POLYGONAL")
						{
							PromptState = ClipJigState.Polygon;
						}	
						else
						{
							PromptState = ClipJigState.Rectangle;
						}
					}
					
					break;
				case ClipJigState.Polygon:
					if (m_points.Count == 0)
					{
						jppo = new JigPromptPointOptions("\n" + LocalResources.GetString("IDS_CLIP_POLYGONFIRSTPROMPT"));
						jppo.UserInputControls |= (UserInputControls.NullResponseAccepted | 
						                           UserInputControls.AnyBlankTerminatesInput); 
				
						res = prompts.AcquirePoint(jppo);
				
						if (res.Status == PromptStatus.OK)
						{						
							LastPoint = GetPoint(res.Value);
						}
					}
					else if (m_points.Count < 3)
					{
						// With one or two vertices the polygon cannot finish yet: UNDO drops the
						// last vertex, and Enter only prints a message.
						jppo = new JigPromptPointOptions("\n" + LocalResources.GetString("IDS_CLIP_POLYGONNEXTPROMPT"), "UNDO");
						jppo.UserInputControls |= (UserInputControls.GovernedByOrthoMode |
						                           UserInputControls.NullResponseAccepted | 
						                           UserInputControls.AnyBlankTerminatesInput);
			
						res = prompts.AcquirePoint(jppo);
				
						if (res.Status == PromptStatus.Keyword)
						{
							switch (res.StringResult)
							{
								case "UNDO":
									m_points.RemoveAt(m_points.Count-1);
									break;
							}
						}
						else if (res.Status == PromptStatus.None)
						{
							Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n" + LocalResources.GetString("ERR_CLIP_NONE"));
						}						
					}
					else
					{
			
						// From three vertices on, CLOSE or Enter sets Done, and ClipCmd then stops
						// without adding the cursor point.
						jppo = new JigPromptPointOptions("\n" + LocalResources.GetString("IDS_CLIP_POLYGONLASTPROMPT"), "CLOSE UNDO");
						jppo.UserInputControls |= (UserInputControls.GovernedByOrthoMode |
						                           UserInputControls.NullResponseAccepted | 
						                           UserInputControls.AnyBlankTerminatesInput);
			
						res = prompts.AcquirePoint(jppo);
				
						if (res.Status == PromptStatus.Keyword)
						{
							switch (res.StringResult)
							{
								case "UNDO":
									m_points.RemoveAt(m_points.Count-1);
									break;
								case "CLOSE":
									PromptState = ClipJigState.Done;
									break;
							}
						}
						else if (res.Status == PromptStatus.None)
						{
							PromptState = ClipJigState.Done;
						}
					}
					
					break;
				case ClipJigState.Rectangle:
					if (m_points.Count == 0)
					{
						jppo = new JigPromptPointOptions("\n" + LocalResources.GetString("IDS_CLIP_RECTANGLEFIRSTPROMPT"));
						jppo.UserInputControls |= (UserInputControls.NullResponseAccepted | 
						                           UserInputControls.AnyBlankTerminatesInput); 
				
						res = prompts.AcquirePoint(jppo);
					}
					
					break;
				case ClipJigState.Rectangle2nd:
					if (m_points.Count == 1)
					{
						jppo = new JigPromptPointOptions("\n" + LocalResources.GetString("IDS_CLIP_RECTANGLE2NDPROMPT"));
						jppo.UserInputControls |= (UserInputControls.NullResponseAccepted | 
						                           UserInputControls.AnyBlankTerminatesInput);
				
						res = prompts.AcquirePoint(jppo);
					}
					
					break;
			}

			// Only a picked point whose clamped position differs from LastPoint updates it and
			// returns OK, which makes the jig redraw; keywords, Enter and samples that did not
			// move return NoChange.
			if (res.Status == PromptStatus.OK)
			{																		
				Point2d pt2d = GetPoint(res.Value);

				if (LastPoint != pt2d)
				{
					LastPoint = pt2d;
					ss = SamplerStatus.OK;
				}
			}

			return ss;
		}
	}
}
