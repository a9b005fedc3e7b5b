using System;
using System.Collections.Generic;
using System.Linq;
using Renrilio.Torravo.WebCaptureInterfaces;
using PixTools;
using PixTools.PixIp;

namespace Renrilio.Torravo.WebToolkit.Filters
{
    /// <summary>
    /// Runs the named filters of a request on a page, in the order given.
    /// </summary>
    internal class IPProcessor
    {
        private const string AnnotationsFilter = "annotations";

        private static readonly Dictionary<string, Func<string, FilterProperty[], CCTFilter>> KnownFilters =
            new Dictionary<string, Func<string, FilterProperty[], CCTFilter>>
            {
                { AnnotationsFilter, (name, settings) => new AnnotationProcessorFilter(name, settings) }
            };

        /// <summary>
        /// Settings given to every filter; they replace request values of the same name.
        /// </summary>
        public Dictionary<string, string> CommonFilterSettings { get; set; }

        /// <summary>
        /// Settings given to the annotations filter on top of <see cref="CommonFilterSettings"/>.
        /// </summary>
        public Dictionary<string, string> AnnotationProcessorSettings { get; set; }

        /// <summary>
        /// True when a filter other than annotations is asked for: those are image processing.
        /// </summary>
        public static bool RequireIpLicense(Filter[] filters)
        {
            return filters != null && filters.Any(f => f.Name != AnnotationsFilter);
        }

        /// <summary>
        /// Applies the filters to the image. An unknown filter name is an InvalidArgument error.
        /// </summary>
        public IpProcessorResult ApplyFilters(PixImage image, Filter[] filters)
        {
            var results = new List<FilterResult>();
            var pixIpResult = new PixIpResult();
            PixImage current = image;
            foreach (var filter in filters ?? new Filter[0])
            {
                Func<string, FilterProperty[], CCTFilter> create;
                if (filter.Name == null || !KnownFilters.TryGetValue(filter.Name, out create))
                    throw new ISISWebException(ISISWebErrorCode.InvalidArgument);

                var own = Merge(CommonFilterSettings, filter.Name == AnnotationsFilter ? AnnotationProcessorSettings : null);
                var settings = (filter.Properties ?? new FilterProperty[0])
                    .Where(p => p != null && p.Name != null && !own.ContainsKey(p.Name))
                    .Concat(own.Select(s => new FilterProperty { Name = s.Key, Value = s.Value }));
                CCTFilter cctFilter = create(filter.Name, settings.ToArray());

                PixImage next = cctFilter.Process(current, pixIpResult);
                if (current != image && next != current)
                    current.Dispose();
                current = next;

                results.Add(new FilterResult
                {
                    Name = filter.Name,
                    Results = cctFilter.Settings.Where(p => !own.ContainsKey(p.Name)).ToArray()
                });
            }
            return new IpProcessorResult { Image = current, FiltersResults = results.ToArray() };
        }

        /// <summary>
        /// Every filter with the defaults of its settings.
        /// </summary>
        public FilterSettings GetDefaultFiltersSettings()
        {
            return new FilterSettings
            {
                Filters = KnownFilters.Select(f => new Filter { Name = f.Key, Properties = f.Value(f.Key, null).Settings }).ToArray()
            };
        }

        private static Dictionary<string, string> Merge(Dictionary<string, string> common, Dictionary<string, string> own)
        {
            var merged = new Dictionary<string, string>(common ?? new Dictionary<string, string>(), StringComparer.InvariantCultureIgnoreCase);
            if (own != null)
                foreach (var setting in own)
                    merged[setting.Key] = setting.Value;
            return merged;
        }
    }
}
