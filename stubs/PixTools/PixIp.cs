// Stand-in for the imaging SDK's image-processing filters: the base classes that the toolkit's own filters derive from.
using System;

namespace PixTools.PixIp
{
    /// <summary>Results that filters of a run leave behind.</summary>
    public class PixIpResult { }

    public abstract class PixIpFilter
    {
        protected PixIpFilter(string filterName) { Name = filterName; }

        public string Name { get; private set; }

        /// <summary>Runs the filter on the image and returns the image it gives.</summary>
        public abstract PixImage Process(PixImage image, PixIpResult result);

        public virtual PixIpFilter Clone() { return (PixIpFilter)MemberwiseClone(); }
    }

    public abstract class CustomFilter : PixIpFilter
    {
        protected CustomFilter(string filterName) : base(filterName) { }

        protected abstract PixImage ProcessImage(PixImage image, PixIpResult filterResult, bool allowModify);

        protected virtual bool CanProcessImageFormat(ColorFormat colorFormat) { return true; }

        protected virtual ColorFormat GetPreferredImageFormat(ColorFormat colorFormat) { return colorFormat; }

        /// <summary>Converts the image to the filter's preferred format when it differs (the filter may then change the copy), then runs it.</summary>
        public override PixImage Process(PixImage image, PixIpResult result)
        {
            var preferred = GetPreferredImageFormat(image.ColorFormat);
            if ((preferred == null || preferred.IsEmpty || preferred == image.ColorFormat) && CanProcessImageFormat(image.ColorFormat))
                return ProcessImage(image, result, false);
            if (preferred == null || preferred.IsEmpty || !CanProcessImageFormat(preferred))
                throw new PixException("Filter " + Name + " cannot process " + image.ColorFormat + " images.");
            using (var converted = image.ConvertTo(preferred))
            {
                var output = ProcessImage(converted, result, true);
                return ReferenceEquals(output, converted) ? converted.Clone() : output;
            }
        }
    }
}
