namespace ArcGIS_Utils
{
	using System;
	using System.Collections.Generic;
	using ESRI.ArcGIS.ArcMapUI;
	using ESRI.ArcGIS.Carto;
	using ESRI.ArcGIS.Display;
	using ESRI.ArcGIS.Geodatabase;
	using ESRI.ArcGIS.Geometry;

	/// <summary>
	/// Map helpers of the AWAS tools: layer lookup, nearest features, crossing tests, D8 flow
	/// directions and the graphics drawn for each query, all named "Graphic" by default so that
	/// DeleteGraphicsByName clears them.
	/// </summary>
	public class ArcGIS_utils
	{
		public static ILayer GetLayer(IMap pMap, string sName)
		{
			for ( int i=0; i < pMap.LayerCount; i++ )
			{
				ILayer pLayer = pMap.get_Layer(i);
				if ( pLayer != null && pLayer.Name == sName )
					return pLayer;
			}
			return null;
		}

		public static IRasterLayer GetRasterLayerFromTOC(IMap pMap, string sName)
		{
			return GetLayer(pMap, sName) as IRasterLayer;
		}

		public static double GetShortestDistance(IFeatureLayer pFLayer, IPoint pPoint)
		{
			IFeature pFeat;
			IPoint pNearestPoint;
			return GetShortestDistance(pFLayer, pPoint, out pFeat, out pNearestPoint);
		}

		/// <summary>
		/// Least distance from the point to the layer's features, with that feature and the nearest
		/// point on it.
		/// </summary>
		public static double GetShortestDistance(IFeatureLayer pFLayer, IPoint pPoint, out IFeature pNearestFeat, 
			out IPoint pNearestPoint)
		{
			double dMinDist = double.PositiveInfinity;
			pNearestFeat = null;
			pNearestPoint = null;
			IFeatureCursor pFCur = pFLayer.FeatureClass.Search(null, false);
			IFeature pFeat = pFCur.NextFeature();
			while (pFeat != null)
			{
				IProximityOperator pProxOp = pFeat.Shape as IProximityOperator;
				double dDist = pProxOp.ReturnDistance(pPoint);
				if ( dDist < dMinDist )
				{
					dMinDist = dDist;
					pNearestFeat = pFeat;
					pNearestPoint = pProxOp.ReturnNearestPoint(pPoint, esriSegmentExtension.esriNoExtension);
				}
				pFeat = pFCur.NextFeature();
			}
			return dMinDist;
		}

		/// <summary>
		/// Where the segment from pFromPoint to pToPoint crosses a feature of the layer (a polygon's
		/// boundary), the crossing nearest pFromPoint; null where it crosses none. With bIgnoreEnds,
		/// crossings within iTolerance map units of either end do not count.
		/// </summary>
		public static IPoint HasIntersection(IMxDocument pMxDoc, IPoint pFromPoint, IPoint pToPoint, 
			IFeatureLayer pFLayer, int iTolerance, bool bIgnoreEnds)
		{
			IPolyline pSegment = MakeSegment(pFromPoint, pToPoint);
			IProximityOperator pFromProx = pFromPoint as IProximityOperator;
			IProximityOperator pToProx = pToPoint as IProximityOperator;
			// Coordinates computed on the same line differ in their last digits.
			double dTolerance = iTolerance + 1e-6;
			double dMinDist = double.PositiveInfinity;
			IPoint pNearest = null;

			IFeatureCursor pFCur = pFLayer.FeatureClass.Search(null, false);
			IFeature pFeat = pFCur.NextFeature();
			while (pFeat != null)
			{
				IGeometry pShape = pFeat.ShapeCopy;
				if ( pShape is IPolygon )
					pShape = (pShape as ITopologicalOperator2).Boundary;
				IPointCollection pCross = (pShape as ITopologicalOperator2).Intersect(pSegment, 
					esriGeometryDimension.esriGeometry0Dimension) as IPointCollection;
				for ( int i=0; i < pCross.PointCount; i++ )
				{
					IPoint pCrossPt = pCross.get_Point(i);
					double dDist = pFromProx.ReturnDistance(pCrossPt);
					if ( bIgnoreEnds && (dDist <= dTolerance || pToProx.ReturnDistance(pCrossPt) <= dTolerance) )
						continue;
					if ( dDist < dMinDist )
					{
						dMinDist = dDist;
						pNearest = pCrossPt;
					}
				}
				pFeat = pFCur.NextFeature();
			}
			return pNearest;
		}

		/// <summary>
		/// Whether the point lies on the same side as the line's ToPoint of the perpendicular through
		/// the line's FromPoint.
		/// </summary>
		public static bool IsInSameHalfPlane(IPolyline pLine, IPoint pPoint)
		{
			IPoint pFrom = pLine.FromPoint;
			IPoint pTo = pLine.ToPoint;
			return (pTo.X - pFrom.X) * (pPoint.X - pFrom.X) + (pTo.Y - pFrom.Y) * (pPoint.Y - pFrom.Y) > 0;
		}

		/// <summary>
		/// Where the boundary segment meets the direction line or the cross line, the meeting point
		/// nearest pFromPoint and its distance from it.
		/// </summary>
		public static bool TestNearestPoint(IPoint pFromPoint, ILine pDirLine, IPolyline pCrossLine, 
			IPolyline pSegment, ref double dDist, ref IPoint pPoint)
		{
			IProximityOperator pFromProx = pFromPoint as IProximityOperator;
			bool bFound = false;
			foreach ( IGeometry pTestLine in new IGeometry[] { MakeSegment(pDirLine.FromPoint, pDirLine.ToPoint), pCrossLine } )
			{
				IPointCollection pCross = (pSegment as ITopologicalOperator2).Intersect(pTestLine, 
					esriGeometryDimension.esriGeometry0Dimension) as IPointCollection;
				for ( int i=0; i < pCross.PointCount; i++ )
				{
					double dCrossDist = pFromProx.ReturnDistance(pCross.get_Point(i));
					if ( !bFound || dCrossDist < dDist )
					{
						dDist = dCrossDist;
						pPoint = pCross.get_Point(i);
						bFound = true;
					}
				}
			}
			return bFound;
		}

		/// <summary>
		/// D8 flow direction of an angle in degrees counted counter-clockwise from east:
		/// 1 E, 2 SE, 4 S, 8 SW, 16 W, 32 NW, 64 N, 128 NE.
		/// </summary>
		public static int GetFlowDirFromAngle(double dAngle)
		{
			int[] flowDirs = { 1, 128, 64, 32, 16, 8, 4, 2 };
			double dDegrees = ((dAngle % 360) + 360) % 360;
			return flowDirs[(int)System.Math.Round(dDegrees / 45) % 8];
		}

		public static void PlaceGraphicPoint(IMxDocument pMxDoc, IPoint pPoint, int red, int green, int blue)
		{
			PlaceGraphicPoint(pMxDoc, pPoint, red, green, blue, 6, "Graphic");
		}

		public static void PlaceGraphicPoint(IMxDocument pMxDoc, IPoint pPoint, int red, int green, int blue, 
			int size, string sName)
		{
			ISimpleMarkerSymbol pSymbol = new SimpleMarkerSymbolClass();
			pSymbol.Color = GetRGBColor(red, green, blue);
			pSymbol.Size = size;
			IMarkerElement pMarkerElem = new MarkerElementClass();
			pMarkerElem.Symbol = pSymbol;
			AddElement(pMxDoc, pMarkerElem as IElement, pPoint, sName);
		}

		public static void PlaceGraphicLine(IMxDocument pMxDoc, ILine pLine, int red, int green, int blue)
		{
			PlaceGraphicPolyLine(pMxDoc, MakeSegment(pLine.FromPoint, pLine.ToPoint), red, green, blue);
		}

		public static void PlaceGraphicPolyLine(IMxDocument pMxDoc, IPolyline pPolyline, int red, int green, int blue)
		{
			ISimpleLineSymbol pSymbol = new SimpleLineSymbolClass();
			pSymbol.Color = GetRGBColor(red, green, blue);
			pSymbol.Width = 2;
			ILineElement pLineElem = new LineElementClass();
			pLineElem.Symbol = pSymbol;
			AddElement(pMxDoc, pLineElem as IElement, pPolyline, "Graphic");
		}

		public static void PlaceGraphicText(IMxDocument pMxDoc, IPoint pPoint, string sText, int red, int green, int blue)
		{
			ITextSymbol pSymbol = new TextSymbolClass();
			pSymbol.Color = GetRGBColor(red, green, blue);
			PlaceText(pMxDoc, pPoint, sText, pSymbol);
		}

		/// <summary>Text in a balloon callout filled with the given colour.</summary>
		public static void PlaceBalloonText(IMxDocument pMxDoc, IPoint pPoint, string sText, System.Drawing.Color color)
		{
			ISimpleFillSymbol pFill = new SimpleFillSymbolClass();
			pFill.Color = GetRGBColor(color.R, color.G, color.B);
			IBalloonCallout pBalloon = new BalloonCalloutClass();
			pBalloon.Symbol = pFill;
			IFormattedTextSymbol pSymbol = new TextSymbolClass();
			pSymbol.Color = GetRGBColor(0, 0, 0);
			pSymbol.Background = pBalloon as ITextBackground;
			PlaceText(pMxDoc, pPoint, sText, pSymbol);
		}

		/// <summary>
		/// Removes the graphics of that name, or, with bStartsWith, of every name that begins with it.
		/// </summary>
		public static void DeleteGraphicsByName(IMxDocument pMxDoc, string sName, bool bStartsWith)
		{
			IGraphicsContainer pGC = pMxDoc.ActiveView.GraphicsContainer;
			List<IElement> found = new List<IElement>();
			pGC.Reset();
			IElement pElem = pGC.Next();
			while (pElem != null)
			{
				string sElemName = (pElem as IElementProperties).Name;
				if ( sElemName != null && (sElemName == sName || (bStartsWith && sElemName.StartsWith(sName))) )
					found.Add(pElem);
				pElem = pGC.Next();
			}
			foreach ( IElement pFound in found )
				pGC.DeleteElement(pFound);
		}

		private static void PlaceText(IMxDocument pMxDoc, IPoint pPoint, string sText, ITextSymbol pSymbol)
		{
			ITextElement pTextElem = new TextElementClass();
			pTextElem.Text = sText;
			pTextElem.Symbol = pSymbol;
			AddElement(pMxDoc, pTextElem as IElement, pPoint, "Graphic");
		}

		private static void AddElement(IMxDocument pMxDoc, IElement pElem, IGeometry pGeometry, string sName)
		{
			pElem.Geometry = pGeometry;
			(pElem as IElementProperties).Name = sName;
			pMxDoc.ActiveView.GraphicsContainer.AddElement(pElem, 0);
		}

		private static IPolyline MakeSegment(IPoint pFromPoint, IPoint pToPoint)
		{
			object Index = System.Type.Missing;
			IPointCollection pPC = new PolylineClass();
			pPC.AddPoint(pFromPoint, ref Index, ref Index);
			pPC.AddPoint(pToPoint, ref Index, ref Index);
			return pPC as IPolyline;
		}

		private static IRgbColor GetRGBColor(int red, int green, int blue)
		{
			IRgbColor pColor = new RgbColorClass();
			pColor.Red = red;
			pColor.Green = green;
			pColor.Blue = blue;
			return pColor;
		}
	}
}
