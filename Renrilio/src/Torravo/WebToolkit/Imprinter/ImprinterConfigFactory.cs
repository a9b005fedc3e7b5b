/*
 * Picks the imprinter configuration class for a scanner by matching its driver name against
 * case-insensitive prefix patterns and creating an instance of the matched type; an unmatched or
 * null name yields null after a trace.
 */
using PixTools.PixScan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Renrilio.Torravo.WebToolkit.Imprinter
{
    public static class ImprinterConfigFactory
    {
        /// <summary>
        /// Patterns are anchored only at the start, so trailing text is ignored: "drx10c" and
        /// "DRG2140" both pick the Canon type. The prefixes do not overlap, so at most one key can
        /// match a name.
        /// </summary>
        static Dictionary<Regex, Type> RegDict = new Dictionary<Regex, Type>
        {
            {new Regex(@"^(fi|sp)[1-9]+", RegexOptions.IgnoreCase | RegexOptions.Compiled), typeof(PFUImprinterConfig)},
            {new Regex(@"^(kas|eki)[1-9]+", RegexOptions.IgnoreCase | RegexOptions.Compiled), typeof(KodakImprinterConfig)},
            {new Regex(@"^(kvs)\d{1,4}[a-z]", RegexOptions.IgnoreCase | RegexOptions.Compiled), typeof(PanasonicImprinterConfig)},
            {new Regex(@"^(drg)\d{1,4}|^(drx)\d{1,2}[a-z]", RegexOptions.IgnoreCase | RegexOptions.Compiled), typeof(CanonImprinterConfig)},
        };


        public static IImprinterConfig Create(PixTools.PixScan.ScanDriver driver)
        {
            var name = driver.IsisDriver.DriverInfo.Name;
            return Create(name);
        }

        public static IImprinterConfig Create(string driverName)
        {
            try
            {
                // First throws when no pattern matches and IsMatch throws on a null name; both end
                // in the catch, so callers must check the result for null.
                var configType = RegDict.First(x => x.Key.IsMatch(driverName)).Value;
                return (IImprinterConfig)Activator.CreateInstance(configType);
            }
            catch (Exception ex)
            {
                WebToolkit.WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Error, 1,
                    $"ImprinterConfigFactory.Create: driver {driverName} is not supported. {ex.Message}");
            }

            return null;
        }
    }
}
