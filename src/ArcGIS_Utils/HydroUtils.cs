namespace ArcGIS_Utils
{
	using System;
	using System.Collections.Generic;
	using ESRI.ArcGIS.ArcMapUI;
	using ESRI.ArcGIS.Carto;
	using ESRI.ArcGIS.Geodatabase;
	using ESRI.ArcGIS.Geometry;

	/// <summary>
	/// Traces a path over the water-table grid, cell by cell along the steepest slope (D8), until it
	/// crosses a feature of one of the boundary layers.
	/// </summary>
	public class HydroUtils
	{
		// D8 codes with their column and row steps; rows grow southwards.
		private static readonly int[] s_flowDirs = { 1, 2, 4, 8, 16, 32, 64, 128 };
		private static readonly int[] s_colSteps = { 1, 1, 0, -1, -1, -1, 0, 1 };
		private static readonly int[] s_rowSteps = { 0, 1, 1, 1, 0, -1, -1, -1 };

		private IMxDocument m_mxDoc;
		private List<IGeoFeatureLayer> m_boundaryLayers = new List<IGeoFeatureLayer>();
		private IRasterLayer m_waterTableRL;

		public HydroUtils(IMxDocument pMxDoc)
		{
			m_mxDoc = pMxDoc;
		}

		/// <summary>Layers whose features stop a trace; a slot may be null.</summary>
		public List<IGeoFeatureLayer> BoundaryLayers
		{
			get { return m_boundaryLayers; }
		}

		public IRasterLayer WaterTableRL
		{
			get { return m_waterTableRL; }
			set { m_waterTableRL = value; }
		}

		/// <summary>
		/// Follows the water table from pStart, down the slope or, when bDownGradient is false, up it.
		/// startFlowDir -1 lets the grid choose the first step; a D8 flow direction makes the first
		/// step go that way (against it when tracing up the slope). toPoints holds pStart and each
		/// cell centre reached. On crossing a boundary feature the crossing point ends the path and
		/// lastFlowDir is 0. Where the next cell is off the grid or NoData, lastPoint is null and
		/// lastFlowDir the direction it would have taken. Where no neighbour is lower (higher),
		/// lastPoint is the point reached and lastFlowDir the last direction taken.
		/// </summary>
		public void FollowAspect(IPoint pStart, bool bDownGradient, int startFlowDir, out List<IPoint> toPoints, 
			out IPoint lastPoint, out int lastFlowDir)
		{
			IRaster pRaster = m_waterTableRL.Raster;
			IRasterProps pRPs = pRaster as IRasterProps;
			IEnvelope pEnv = pRPs.Extent;
			double cellSize = (pEnv.XMax - pEnv.XMin) / pRPs.Width;
			IPnt pSize = new DblPntClass();
			pSize.SetCoords(1, 1);
			IPixelBlock pPixelBlock = ((pRaster as IRasterBandCollection).Item(0) as IRawPixels).CreatePixelBlock(pSize);

			toPoints = new List<IPoint>();
			toPoints.Add(pStart);
			lastFlowDir = startFlowDir;
			IPoint pCurrent = pStart;
			int col = (int)System.Math.Floor((pStart.X - pEnv.XMin) / cellSize);
			int row = (int)System.Math.Floor((pEnv.YMax - pStart.Y) / cellSize);
			object value = GetCellValue(pRaster, pPixelBlock, col, row);
			int sign = bDownGradient ? 1 : -1;
			while (value != null)
			{
				double level = System.Convert.ToDouble(value);
				int dirIndex = -1;
				if ( toPoints.Count == 1 && startFlowDir >= 0 )
				{
					dirIndex = Array.IndexOf(s_flowDirs, startFlowDir);
					if ( !bDownGradient )
						dirIndex = (dirIndex + 4) % 8;
				}
				else
				{
					double maxSlope = 0;
					for ( int i=0; i < 8; i++ )
					{
						object next = GetCellValue(pRaster, pPixelBlock, col + s_colSteps[i], row + s_rowSteps[i]);
						if ( next == null )
							continue;
						double slope = sign * (level - System.Convert.ToDouble(next)) / System.Math.Sqrt(
							s_colSteps[i] * s_colSteps[i] + s_rowSteps[i] * s_rowSteps[i]);
						if ( slope > maxSlope )
						{
							maxSlope = slope;
							dirIndex = i;
						}
					}
					// With no lower (higher) neighbour the trace ends, unless the slope goes on off the
					// grid in the direction last taken.
					if ( dirIndex < 0 )
					{
						int lastIndex = Array.IndexOf(s_flowDirs, lastFlowDir);
						if ( lastIndex < 0 || GetCellValue(pRaster, pPixelBlock, col + s_colSteps[lastIndex], 
							row + s_rowSteps[lastIndex]) != null )
						{
							lastPoint = pCurrent;
							return;
						}
						dirIndex = lastIndex;
					}
				}
				lastFlowDir = s_flowDirs[dirIndex];
				col += s_colSteps[dirIndex];
				row += s_rowSteps[dirIndex];
				value = GetCellValue(pRaster, pPixelBlock, col, row);
				if ( value == null )
					break;
				IPoint pNext = new PointClass();
				pNext.PutCoords(pEnv.XMin + (col + 0.5) * cellSize, pEnv.YMax - (row + 0.5) * cellSize);

				IPoint pCrossing = null;
				foreach ( IGeoFeatureLayer pLayer in m_boundaryLayers )
				{
					if ( pLayer == null )
						continue;
					IPoint pFound = ArcGIS_utils.HasIntersection(m_mxDoc, pCurrent, pNext, pLayer, 0, false);
					if ( pFound != null && (pCrossing == null || (pCurrent as IProximityOperator).ReturnDistance(pFound)
						< (pCurrent as IProximityOperator).ReturnDistance(pCrossing)) )
						pCrossing = pFound;
				}
				if ( pCrossing != null )
				{
					toPoints.Add(pCrossing);
					lastPoint = pCrossing;
					lastFlowDir = 0;
					return;
				}
				toPoints.Add(pNext);
				pCurrent = pNext;
			}
			lastPoint = null;
		}

		// The cell's value, null where the cell is off the grid or NoData.
		private static object GetCellValue(IRaster pRaster, IPixelBlock pPixelBlock, int col, int row)
		{
			IPnt pPos = new DblPntClass();
			pPos.SetCoords(col, row);
			pRaster.Read(pPos, pPixelBlock);
			return pPixelBlock.GetVal(0, 0, 0);
		}
	}
}
