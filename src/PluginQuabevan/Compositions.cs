/*
 * Converts material data into floor-structure layers or property pairs for a response object
 * passed in by the caller. Insert checks the response's runtime type. For floor-layer responses it
 * builds one layer per entry of data.bim_materials, pairing each with the thickness at the same
 * index. For bubble-pair responses it hands data.__params to fillBubblePairs. getFloorStruct and
 * getBubble show a message box and then return fixed sample values instead of reading any input.
 */
using Ck2dMgd;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PluginQuabevan
{
    class Compositions : Controller, IController
    {
        /// <summary>
        /// Built in the constructor from the same browser and event handler that are passed to the
        /// base controller.
        /// </summary>
        private Materials materialManager;

        public Compositions(Browser browser, EventHandler evHandler) : base(browser, evHandler)
        {
            materialManager = new Materials(browser, evHandler);
        }

        /// <summary>
        /// Returns 0 if any layer fails to convert. For a bubble-pair response with __params it
        /// returns fillBubblePairs' result. In every other case, including a bubble-pair response
        /// without __params, it returns 1.
        /// </summary>
        public override int Insert(dynamic data, ResponseData response = null, dynamic options = null)
        {
            Logger.Info("Insert");
            if (response is ZenverixFloorLayerResponse)
            {
                Logger.Info("ZenverixFloorLayerResponse");
                // The array length comes from bim_materials, but thickness is read from
                // MaterialsThicknesses by the same index, so that list needs at least as many
                // entries.
                response.structLays = new ZenverixFloorLayer[data.bim_materials.Count];

                response.structName = data.nazev;

                // x indexes the output array and the thickness list in step with the foreach
                // position.
                int x = 0;
                foreach (var itm in data.bim_materials)
                {
                    try
                    {
                        response.structLays[x] = new ZenverixFloorLayer();
                        response.structLays[x].m_layName = (string)itm.data.nazev;
                        response.structLays[x].m_layWidthM = (double)data.MaterialsThicknesses[x];

                        // Lambda is optional; without it the layer keeps the default value of
                        // ZenverixFloorLayer.
                        if (itm.data["lambdad"] != null)
                        {
                            response.structLays[x].m_layLambda = (double)itm.data["lambdad"];
                        }
                        // Every layer gets kSideTek, whatever the material data holds.
                        response.structLays[x].m_layType = ZenverixFloorLayer.LayType.kSideTek;
                        if (itm.data["plugin_data"] != null)
                        {
                            if (itm.data["plugin_data"]["CutPattern"] != null)
                            {
                                // The pattern name is copied only when revit_data and its type are
                                // also present, although the type value itself is not read.
                                if (itm.data["plugin_data"]["CutPattern"]["nazev"] != null && itm.data["plugin_data"]["CutPattern"]["revit_data"] != null && itm.data["plugin_data"]["CutPattern"]["revit_data"]["type"] != null)
                                {
                                    response.structLays[x].m_layFiling = (string)itm.data["plugin_data"]["CutPattern"]["nazev"];
                                }
                            }


                            if (itm.data["plugin_data"]["CutPatternColor"] != null)
                            {
                                Color clrRGB = ColorTranslator.FromHtml((string)itm.data["plugin_data"]["CutPatternColor"]);
                                // ColorTranslator.FromHtml accepts "#RRGGBB" or named colours, and
                                // masking drops the alpha byte; "#FF8000" gives 0xFF8000 =
                                // 16744448.
                                response.structLays[x].m_layColorRGB = clrRGB.ToArgb() & 0xFFFFFF;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Composite layers " + ex.Message);
                        // The first failing layer stops the loop. Layers already filled stay in
                        // the array, and later slots remain null.
                        return 0;
                    }
                    x++;
                }

            }
            else if (response is ZenverixBubblePairResponse)
            {
                Logger.Info("ZenverixBubblePairResponse");
                if (data.__params != null)
                {
                    return fillBubblePairs(response, data.__params);
                }
            }
            return 1;
        }

        public bool getFloorStruct(ResponseData response)
        {
            // The message box blocks until dismissed. The structure below uses the same 0xRRGGBB
            // colour layout as Insert.
            MessageBox.Show("getFloorStruct called (2)");
            response.structName = "TestStructure";
            response.structLays = new ZenverixFloorLayer[2];

            // Pattern
            response.structLays[0] = new ZenverixFloorLayer();
            response.structLays[0].m_layName = "Vrstva typem čáry";
            response.structLays[0].m_layWidthM = 0.1;
            response.structLays[0].m_layLambda = 0.5;
            response.structLays[0].m_layType = ZenverixFloorLayer.LayType.kSideTek;
            response.structLays[0].m_layFiling = "IZOLACE_TEPELNA_OS";
            // 255 << 16 is 0xFF0000, pure red.
            response.structLays[0].m_layColorRGB = 255 << 16;

            // Hatching
            response.structLays[1] = new ZenverixFloorLayer();
            response.structLays[1].m_layName = "Vrstva typem šrafem";
            response.structLays[1].m_layWidthM = 0.1;
            response.structLays[1].m_layLambda = 0.6;
            response.structLays[1].m_layType = ZenverixFloorLayer.LayType.kSideTek;
            response.structLays[1].m_layFiling = "BETON-LEHKY";
            // 255 << 8 is 0x00FF00, pure green.
            response.structLays[1].m_layColorRGB = 255 << 8;
            return true;
        }

        public bool getBubble(out ZenverixBubblePair[] bubblePairs)
        {
            MessageBox.Show("getBubble called (2)");

            // Both pairs receive identical name and value strings.
            bubblePairs = new ZenverixBubblePair[2];
            bubblePairs[0] = new ZenverixBubblePair();
            bubblePairs[0].m_name = "Název vlastnosti 1";
            bubblePairs[0].m_value = "Hodnota vlastnosti 1";
            bubblePairs[1] = new ZenverixBubblePair();
            bubblePairs[1].m_name = "Název vlastnosti 1";
            bubblePairs[1].m_value = "Hodnota vlastnosti 1";

            return true;
        }
    }
}
