/*
 * Converts barcode, page and endorser data from the imaging library into MetaData objects, and
 * stores and loads them with DataContractSerializer as one XML file per page. The enum values are
 * cast by number from the library's types.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

using PixTools.PixScan;

namespace Renrilio.Torravo.WebToolkit
{
    internal static class MetaDataHelper
    {
        internal static void SaveMetaData(MetaData metadata, string filename)
        {
            // FileMode.Create overwrites an existing file, so saving replaces any earlier metadata
            // for the page.
            using (Stream fileStream = File.Open(filename, FileMode.Create))
            {
                var serializer = new DataContractSerializer(typeof(MetaData));
                serializer.WriteObject(fileStream, metadata);
            }
        }

        internal static MetaData LoadMetaData(string filename)
        {
            MetaData metadata = null;
            // FileMode.Open throws when the file is missing. The using block closes the stream
            // even if deserialization fails.
            using (Stream fileStream = File.Open(filename, FileMode.Open))
            {
                var serializer = new DataContractSerializer(typeof(MetaData));
                metadata = (MetaData)serializer.ReadObject(fileStream);
            }
            return metadata;
        }

        internal static MetaData CreateImageMetaData(PixTools.PixImage image,
                                                     System.Collections.ObjectModel.ReadOnlyCollection<PixTools.PixScan.EndorserInformation> endorserInformationList)
        {
            MetaData metadata = new MetaData();
            metadata.Barcodes = GetBarcodes(image.Features.BarcodeList);
            // Endorser strings are set only when a list is given; otherwise they keep the MetaData
            // default.
            if (endorserInformationList != null)
            {
                metadata.EndorserStrings = GetEndorserStrings(endorserInformationList);
            }
            metadata.HardwareJobSeparator = image.Features.HardwareJobSeparator;
            metadata.PageSide = (PixPageSide)image.Features.PageSide;

            return metadata;
        }

        internal static Barcode[] GetBarcodes(IEnumerable<PixTools.Barcode> barcodeList)
        {
            List<Barcode> barcodes = new List<Barcode>();
            foreach (var pixBarcode in barcodeList)
            {
                Barcode code = new Barcode();
                // Orientation and type are cast numerically, so both enum pairs must share the
                // same underlying values. An empty barcode list yields an empty array.
                code.Orientation = (PixOrientation)pixBarcode.Orientation;
                code.PosX = pixBarcode.PosX;
                code.PosY = pixBarcode.PosY;
                code.Height = pixBarcode.Height;
                code.Width = pixBarcode.Width;
                code.Text = pixBarcode.Text;
                code.Type = (PixBarcodeType)pixBarcode.Type;

                barcodes.Add(code);
            }
            return barcodes.ToArray();
        }

        private static EndorserInformation[] GetEndorserStrings(
            System.Collections.ObjectModel.ReadOnlyCollection<PixTools.PixScan.EndorserInformation> endorserInformationList)
        {
            // The result keeps the same length and order as the input list.
            var eiList = new EndorserInformation[endorserInformationList.Count];
            for (int i = 0; i < endorserInformationList.Count; ++i)
            {
                var ei = new EndorserInformation();
                ei.ID = endorserInformationList[i].Id;
                ei.LastEndorserString = endorserInformationList[i].LastEndorserString;

                eiList[i] = ei;
            }
            return eiList;
        }
    }
}
