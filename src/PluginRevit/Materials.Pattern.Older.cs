/*
 * Converts a dynamic pattern description into a Revit fill pattern element. `CreatePattern` checks
 * the required fields, chooses a model or drafting target, and reads the length unit. It then
 * converts each grid's origin, offsets and dash segments into Revit internal units and adds the
 * element to the given document, or to `document` if none is given.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace PluginRevit
{
    partial class Materials : Controller, IController
    {

        private FillPatternElement CreatePattern(dynamic pattern, Document doc = null, string patType = null)
        {
            FillPatternElement new_pat = null;

            if (doc == null)
            {
                doc = document;
            }
            // If any required field is null, nothing is created and null is returned.
            if (pattern != null && pattern.nazev != null && pattern.revit_data != null && pattern.revit_data.type != null && pattern.revit_data.grids != null)
            {
                FillPattern patData = null;
                // A "model" pattern is downgraded to drafting when the caller asks for a "cut"
                // pattern.
                if (pattern.revit_data.type == "model" && patType != "cut")
                {
                    patData = new FillPattern((string)pattern.nazev, FillPatternTarget.Model, FillPatternHostOrientation.AsInHost);
                }
                else
                {

                    patData = new FillPattern((string)pattern.nazev, FillPatternTarget.Drafting, FillPatternHostOrientation.AsInHost);
                }
                List<FillGrid> fillg = new List<FillGrid>();

                // Any units value other than "feet" or "inch", or a missing one, leaves
                // millimetres.
                DisplayUnitType unit = DisplayUnitType.DUT_MILLIMETERS;
                if (pattern.revit_data.units != null)
                {
                    if (pattern.revit_data.units == "feet")
                    {
                        unit = DisplayUnitType.DUT_DECIMAL_FEET;
                    }
                    else if (pattern.revit_data.units == "inch")
                    {
                        unit = DisplayUnitType.DUT_DECIMAL_INCHES;
                    }
                }


                Logger.Info("VYTVARENI PATTERNU:");
                Logger.Info((string)pattern.units);

                foreach (var grid in pattern.revit_data.grids)
                {
                    FillGrid fillgrid = new FillGrid();
                    fillgrid.Origin = new UV(UnitUtils.ConvertToInternalUnits((double)grid.originX, unit), UnitUtils.ConvertToInternalUnits((double)grid.originY, unit));
                    fillgrid.Offset = UnitUtils.ConvertToInternalUnits((double)grid.offsetY, unit);
                    // Degrees become radians, e.g. 45 gives about 0.785.
                    fillgrid.Angle = (double)grid.angle * Math.PI / 180;
                    fillgrid.Shift = UnitUtils.ConvertToInternalUnits((double)grid.offsetX, unit);
                    List<double> segment = new List<double>();
                    if (grid.segments != null && grid.segments.Count > 0)
                    {
                        // A leading negative value is a gap, so a zero-length dash is put before
                        // it to keep the list starting with a dash.
                        if ((double)grid.segments[0] < 0)
                        {
                            grid.segments.AddFirst(0);
                        }
                        // An odd count is padded with a zero gap so entries form dash/gap pairs,
                        // e.g. [-2, 3] becomes [0, -2, 3, 0].
                        if (grid.segments.Count % 2 == 1)
                        {
                            grid.segments.Add(0);
                        }
                        foreach (dynamic item in grid.segments)
                        {
                            // Signs are dropped after pairing, so [0, -2, 3, 0] mm becomes [0, 2,
                            // 3, 0] converted to feet.
                            segment.Add(UnitUtils.ConvertToInternalUnits(Math.Abs((double)item), unit));
                        }
                    }
                    fillgrid.SetSegments(segment);
                    fillg.Add(fillgrid);
                }
                patData.SetFillGrids(fillg);

                // Revit requires an open transaction on `doc` for this call.
                new_pat = FillPatternElement.Create(doc, patData);
            }
            return new_pat;
        }
    }
}
