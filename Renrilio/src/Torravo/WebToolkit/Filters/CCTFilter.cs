using System;
using System.Collections.Generic;
using System.Linq;
using Renrilio.Torravo.WebCaptureInterfaces;
using PixTools;
using PixTools.PixIp;

namespace Renrilio.Torravo.WebToolkit.Filters
{
    /// <summary>
    /// Parent for all filters that - after run - will output a <see cref="CCTFilterData">data</see> or fail-status object (encapsulated into a generic <see cref="Output{T}"/> DTO object).
    /// This data-object can be fetched by <see cref="ResultName"/> (with key <see cref="CCTFilterResult"/>).
    /// </summary>
    public abstract class CCTFilter : CustomFilter
    {
        /// <summary>
        /// Key, under which data output can be fetched
        /// </summary>
        public const string CCTFilterResult = "CCTFilterResult";

        /// <summary>
        /// Values for this <see cref="CustomFilter">filter</see>
        /// </summary>
        protected readonly List<FilterProperty> FilterSettings;

        /// <summary> 
        /// ctor 
        /// </summary>
        /// <param name="filterName">Filter name</param>
        /// <param name="settings">Filter settings</param> 
        public CCTFilter(string filterName, FilterProperty[] settings)
            : base(filterName)
        {
            // The list is copied, so later additions by CheckParameter do not touch the caller's
            // array. A null array gives an empty list.
            FilterSettings = settings != null ? settings.ToList() : new List<FilterProperty>();
        }

        /// <summary>
        /// Settings (keyed arguments) for this <see cref="PixIpFilter">filter</see>.
        /// </summary>
        public FilterProperty[] Settings
        {
            get
            {
                // Returns a copy each time, so callers cannot add to or remove from the filter's
                // settings through this array.
                return FilterSettings.ToArray();
            }
        }

        /// <summary>
        /// Reads the named setting, falls back to defaultVal when it is absent, parses it and
        /// validates it with pred. Throws InvalidArgument when validation fails.
        /// </summary>
        protected static T CheckParameter<T>(List<FilterProperty> settings, string paramName, Func<string, T> parser, Func<T, bool> pred, string defaultVal)
        {
            string strVal;
            // Names match ignoring case, so "Radius" and "radius" count as the same setting. With
            // duplicates, only the first match is used.
            var prop = settings.FirstOrDefault(v => v.Name.Equals(paramName, StringComparison.InvariantCultureIgnoreCase));
            if (prop == null)
            {
                strVal = defaultVal;
                // A missing setting is written back into the list together with its default, so
                // Settings afterwards reports the value that was actually used. With
                // FilterSettings this changes the filter's own state.
                settings.Add(new FilterProperty
                {
                    Name = paramName,
                    Value = defaultVal
                });
            }
            else
            {
                strVal = prop.Value;
            }
            // A parser exception, for example from a malformed number, propagates unchanged and is
            // not turned into the filter-argument error.
            var val = parser(strVal);
            if (!pred(val))
            {
                // The default also passes through pred, so an invalid defaultVal fails in the same
                // way as a bad user value.
                throw new ISISWebException(ISISWebErrorCode.InvalidArgument);
            }
            return val;
        }

        /// <summary>
        /// Checks the specified ColorFormat to see whether the filter can process an image in that format.
        /// </summary>
        /// <param name="colorFormat">Color format. One of the <see cref="PixTools.ColorFormat">ColorFormat</see> values.</param>
        /// <returns>True if this custom filter can process the specified color format; otherwise, False.</returns>
        protected override bool CanProcessImageFormat(PixTools.ColorFormat colorFormat)
        {
            return true; // all video formats supported
        }

        /// <summary>
        /// This method gets the preferred video format. The preferred video format is the video format in which the 
        /// image data will be passed to the filter for processing. If the image resides in a different video format, 
        /// it will be converted into the preferred video format before processing. If the filter cannot process a 
        /// video format, the image will be converted to the alternate format.
        /// </summary>
        /// <param name="colorFormat">Color format. One of the <see cref="PixTools.ColorFormat">ColorFormat</see> values.</param>
        /// <returns>The preferred video format for an image being processed by this filter at the time the method was called.</returns>
        protected override PixTools.ColorFormat GetPreferredImageFormat(PixTools.ColorFormat colorFormat)
        {
            // Returning the input format means the image is passed to the filter in its current
            // format and is never converted.
            return colorFormat; // no conversion
        }
    }
}
