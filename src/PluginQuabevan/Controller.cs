/*
 * Base controller that keeps the browser and event handler it is built with, reports errors by
 * raising an "error" event, and turns parameter lists into label/value bubble pairs on a response.
 * Insert, Apply and Replace return 0 here and are virtual, so a derived controller can override
 * them. Two static helpers strip markup tags from text and convert hex color strings to Color
 * values, and fillBubblePairs runs each label and value through the tag stripper.
 */
using Ck2dMgd;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Drawing;
using System.Text;

namespace PluginQuabevan
{
    class Controller : IController
    {

        public EventHandler evHandler;
        public Browser browser;

        // pomer zakladanych jednotek a metrickych (mnozenim zakladnou pretransformujeme na metricke)
        public double ToMetricUnitWeight = 0.010764;

        public Controller(Browser browser, EventHandler evHandler)
        {
            this.browser = browser;
            this.evHandler = evHandler;
        }

        public virtual int Insert(dynamic data, ResponseData response, dynamic options = null)
        {
            return 0;
        }

        public virtual int Apply(dynamic data, ResponseData response, dynamic options = null)
        {
            return 0;
        }

        public virtual int Replace(dynamic data, ResponseData response, dynamic options = null)
        {
            return 0;
        }

        /// <summary>
        /// Wraps message and title in an "error" Event and hands it to the handler passed to the
        /// constructor; the title falls back to the default shown.
        /// </summary>
        protected void triggerError(string message, string title = "Chyba")
        {
            Event ev = new Event("error");
            
            ev.set("message", message);
            ev.set("title", title);            

            this.evHandler.trigger(ev);
        }

        protected int fillBubblePairs(ResponseData response, dynamic parameters)
        {
            int cnt = 0;
            string value;
            Dictionary<string, string> labelValues = new Dictionary<string, string>();

            // Entries lacking label or value are skipped; a failed cast or a repeated label
            // (Dictionary.Add throws) is logged and that entry dropped, so the first entry for a
            // label wins.
            foreach (dynamic param in parameters)
            {
                try
                {
                    if (param ["label"] != null && param ["value"] != null)
                    {
                        value = (string)param ["value"];

                        // Prefix and suffix join with single spaces, e.g. beforeValue "approx",
                        // value "12", afterValue "m2" gives "approx 12 m2".
                        if (param ["beforeValue"] != null && param ["beforeValue"] != "")
                        {
                            value = param ["beforeValue"] + " " + value;
                        }

                        if (param ["afterValue"] != null && param ["afterValue"] != "")
                        {
                            value = value + " " + (string)param ["afterValue"];
                        }

                        labelValues.Add((string)param ["label"], value);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Parameter insert failed " + ex.Message);
                }
            }


            // Sized from the dictionary, so the array holds exactly the accepted entries, and cnt
            // ends equal to its length; any earlier response.bubblePairs is replaced.
            Ck2dMgd.ZenverixBubblePair[] pairs = new Ck2dMgd.ZenverixBubblePair[labelValues.Count];

            foreach (KeyValuePair<string, string> prm in labelValues)
            {               
                pairs[cnt] = new Ck2dMgd.ZenverixBubblePair();
                pairs[cnt].m_name = StripTags(prm.Key);
                pairs[cnt].m_value = StripTags(prm.Value);

                cnt++;
            }

            response.bubblePairs = pairs;

            return cnt;
        }

        /* static functions */

        public static string StripTags(string source)
        {
            // Output is never longer than the input, so a source-length buffer suffices and is cut
            // to arrayIndex at the end; a null source throws here.
            char[] array = new char[source.Length];
            int arrayIndex = 0;
            bool inside = false;

            for (int i = 0; i < source.Length; i++)
            {
                char let = source [i];

                // when '<' is found check next char and see if is html tag (alpha char after < or / char) or just math operator less then (followed by space or equal char, etc..)

                if (let == '<' && i < source.Length - 1)
                {
                    char next_let = source [i + 1];
                    // A non-ASCII character encodes as a single '?' byte, so only A-Z and a-z
                    // count as letters below.
                    var ascii = Encoding.ASCII.GetBytes(next_let.ToString());

                    switch (next_let)
                    {
                        case '!':
                        case '/':
                            {
                                inside = true;
                                // continue drops the '<' itself; characters are then dropped up to
                                // and including the next '>', and an unclosed tag removes the rest
                                // of the string.
                                continue;
                            }
                        default:
                            {
                                if ((ascii [0] >= 65 && ascii [0] <= 90) || (ascii [0] >= 97 && ascii [0] <= 122))
                                {
                                    inside = true;
                                    continue;
                                }
                                // A '<' before a space, digit or '=', or at the very end, falls
                                // through and is kept, e.g. "a < b <i>c</i>" becomes "a < b c".
                                break;
                            }
                    }
                }

                // A '>' outside a tag is kept, since only the inside branch consumes it.
                if (inside && let == '>')
                {
                    inside = false;
                }
                else if (!inside)
                {
                    array [arrayIndex] = let;
                    arrayIndex++;
                }
            }
            return new string(array, 0, arrayIndex);
        }

        public static Color HexToColor(string hexColor)
        {
            // Every '#' is removed, not only a leading one.
            if (hexColor.IndexOf('#') != -1)
            {
                hexColor = hexColor.Replace("#", "");
            }

            int r = 0, g = 0, b = 0;

            // 6 digits
            if (hexColor.Length == 6)
            {
                // Non-hex characters make int.Parse throw FormatException.
                r = int.Parse(hexColor.Substring(0, 2), NumberStyles.AllowHexSpecifier);
                g = int.Parse(hexColor.Substring(2, 2), NumberStyles.AllowHexSpecifier);
                b = int.Parse(hexColor.Substring(4, 2), NumberStyles.AllowHexSpecifier);
            }

            // 3 digits
            if (hexColor.Length == 3)
            {
                // Each digit is doubled, so "#f80" reads ff, 88, 00 and gives 255, 136, 0.
                r = int.Parse(hexColor [0].ToString() + hexColor [0].ToString(), NumberStyles.AllowHexSpecifier);
                g = int.Parse(hexColor [1].ToString() + hexColor [1].ToString(), NumberStyles.AllowHexSpecifier);
                b = int.Parse(hexColor [2].ToString() + hexColor [2].ToString(), NumberStyles.AllowHexSpecifier);
            }

            // Any other length leaves all channels 0, giving opaque black, since the
            // three-argument FromArgb sets alpha to 255.
            return Color.FromArgb(r, g, b);

        }
    }
}
