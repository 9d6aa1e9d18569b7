/*
 * Replaces the log file header with this assembly's version followed by a column caption line,
 * each ending in a newline.
 */
using System;
using log4net.Layout;

namespace TachoShareAgent
{
    internal class CustomPatternLayout : PatternLayout
    {
        public override string Header
        {
            get
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                return "Program Version: " + version + Environment.NewLine +
                       "DateTime | Thread | Level | ClassName | Message" + Environment.NewLine;
            }
        }
    }
}
