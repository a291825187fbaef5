/*
 * Builds a Revit fill pattern element from a dynamic pattern description for the Materials
 * command. CreatePattern reads the name, target type and orientation. It converts each grid's
 * origin, offsets, angle and dash segments into Revit internal units, then creates the element in
 * the given or current document. parseFillOrientation maps the orientation text to the Revit enum.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;

namespace PluginRevit
{
    partial class Materials : UserCommand
    {
        private FillPatternElement CreatePattern(dynamic pattern, Document doc = null, string patType = null)
        {
            FillPatternElement fpe = null;

            // Callers may pass another document; otherwise the command's current document is used.
            if (doc == null)
            {
                doc = document;
            }

            // Without a name, revit_data or type nothing is created and null is returned, so
            // callers must check the result.
            if (pattern != null && pattern.nazev != null && pattern.revit_data != null && pattern.revit_data.type != null)
            {
                FillPatternHostOrientation orientation = parseFillOrientation(pattern);
                FillPattern fillPattern = null;

                // A cut request forces a drafting pattern even when the data says model.
                if (pattern.revit_data.type == "model" && patType != "cut")
                {
                    fillPattern = new FillPattern((string)pattern.nazev, FillPatternTarget.Model, orientation);
                }
                else
                {
                    fillPattern = new FillPattern((string)pattern.nazev, FillPatternTarget.Drafting, orientation);
                }

                var grids = new List<FillGrid>();
                string units = (string)pattern.revit_data.units;

                // Missing or empty units fall back to millimetres for every value converted below.
                if (units == null || units == "")
                {
                    units = "mm";
                }

                Logger.Info("VYTVARENI PATTERNU:");
                Logger.Info((string)pattern.units);

                foreach (var set in pattern.revit_data.grids)
                {
                    FillGrid grid = new FillGrid();
                    grid.Origin = new UV(
                        ApiBridge.ConvertToInternalUnits((double)set.originX, units), 
                        ApiBridge.ConvertToInternalUnits((double)set.originY, units)
                    );

                    // Offset, the spacing between parallel lines, comes from offsetY, while Shift
                    // along the lines comes from offsetX.
                    grid.Offset = ApiBridge.ConvertToInternalUnits((double)set.offsetY, units);
                    // Degrees become radians, e.g. 45 gives π/4.
                    grid.Angle = ((double)set.angle * Math.PI) / 180.0;
                    grid.Shift = ApiBridge.ConvertToInternalUnits((double)set.offsetX, units);

                    var segments = new List<double>();

                    if (set.segments != null && set.segments.Count > 0)
                    {
                        // Negative values mark gaps, and Revit segment lists start with a dash, so
                        // a leading gap gets a zero-length dash before it.
                        if ((double)set.segments[0] < 0.0)
                        {
                            set.segments.AddFirst(0);
                        }

                        // An odd count gets a trailing zero gap so dashes and gaps pair up; e.g.
                        // [-2, 3] becomes [0, -2, 3, 0], then 0, 2, 3, 0 after Math.Abs.
                        if (set.segments.Count % 2 == 1)
                        {
                            set.segments.Add(0);
                        }

                        foreach (double segment in set.segments)
                        {
                            segments.Add(ApiBridge.ConvertToInternalUnits(Math.Abs(segment), units));
                        }
                    }

                    // With no segments the list stays empty, which gives a continuous line.
                    grid.SetSegments(segments);
                    grids.Add(grid);
                }

                fillPattern.SetFillGrids(grids);
                // Revit only allows this inside an open transaction on doc.
                fpe = FillPatternElement.Create(doc, fillPattern);
            }

            return fpe;
        }

        /// <summary>
        /// revit_data.orientation names a FillPatternHostOrientation; a missing or unknown one
        /// keeps the pattern as in the host.
        /// </summary>
        private FillPatternHostOrientation parseFillOrientation(dynamic pattern)
        {
            string name = (string)pattern.revit_data.orientation;
            if (name != null && Enum.TryParse(name, out FillPatternHostOrientation orientation))
            {
                return orientation;
            }
            return FillPatternHostOrientation.AsInHost;
        }
    }
}
