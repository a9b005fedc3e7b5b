using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Renrilio.Torravo.WebCaptureInterfaces;

namespace Renrilio.Torravo.WebToolkit
{
  /// <summary>
  /// Tracks image IDs per job page as a version list, the maps from image ID to file, and from
  /// replaced IDs to their successors.
  /// </summary>
  public class ImageManager
  {
    class PageKey : IEquatable<PageKey>
    {
      public PageKey(string jobID, int pageNumber)
      {
        JobID = jobID;
        PageNumber = pageNumber;
      }

      public string JobID { get; set; }

      public int PageNumber { get; set; }

      public override int GetHashCode()
      {
        // JobID is hashed case-sensitively while Equals ignores case, so keys differing only in
        // case may not be found.
        return JobID.GetHashCode() ^ PageNumber;
      }

      public override bool Equals(object obj)
      {
        return ((IEquatable<PageKey>)this).Equals(obj as PageKey);
      }

      bool IEquatable<PageKey>.Equals(PageKey other)
      {
        return other != null
               && other.JobID.Equals(JobID, StringComparison.InvariantCultureIgnoreCase)
               && other.PageNumber == PageNumber;
      }
    }

    /// <summary>
    /// Represents the collection with the stale images. This map is needed to provide correct mapping of imageID and File Name for the viewers which were not made aware about the changes.
    /// key = stale ImageID
    /// value = new ImageID
    /// </summary>
    private Dictionary<string, string> _staleImageID = new Dictionary<string, string>();

    /// <summary>
    /// Image IDs are issued as "I_1", "I_2" and so on, and are never reused within one manager.
    /// </summary>
    int nextImageIDCounter = 1;

    Dictionary<string, ImageFileData> fileMapping = new Dictionary<string, ImageFileData>();

    Dictionary<PageKey, List<string>> pageMapping = new Dictionary<PageKey, List<string>>();

    public string[] GetIDs(string jobID, int pageNumber)
    {
      // Throws KeyNotFoundException when the page has never been added.
      return pageMapping[new PageKey(jobID, pageNumber)].ToArray();
    }

    /// <summary>
    /// Returns the image ID now representing the page; a modified image is appended after its
    /// source and every later version is dropped.
    /// </summary>
    public string AddImage(string sourceImageID, string targetImageID, string jobID, int pageNumber, string fileName, bool modifiedImage = true,
      Action<List<string>, int> deleteFunc = null)
    {
      // By default the target image ID is returned.
      var resultImageID = targetImageID;

      // pages fetched with a page number of -1 are not mapped to a page
      if (pageNumber != -1)
      {
          if (deleteFunc == null)
          {
              deleteFunc = DeleteImages;
          }

          List<string> imageIDs;
          if (pageMapping.TryGetValue(new PageKey(jobID, pageNumber), out imageIDs))
          {
              // Processing changes to the image.
              if (modifiedImage)
              {
                  var index = 0;
                  if (string.IsNullOrEmpty(sourceImageID))
                  {
                      // With no source ID the new image is placed after the first entry, as if it
                      // came from the original scan.
                      index = 1;
                  }
                  else
                  {
                      index = imageIDs.FindIndex(0, v => v.Equals(sourceImageID, StringComparison.InvariantCultureIgnoreCase));

                      if (index >= 0)
                      {
                          index++;
                      }
                  }

                  // An index below 1 means the source ID is not in this page's list.
                  if (index >= 1)
                  {
                      // Passes index + 1, so deletion starts one past the first entry being
                      // dropped; the default DeleteImages removes those files from disk.
                      deleteFunc(imageIDs, index + 1);

                      if (index < imageIDs.Count)
                      {
                          for (int i = index; i < imageIDs.Count; i++)
                          {
                              // The viewer for the sourceImageID is currently open so we need to save the current IDs so that we can dispatch the right events whenever requested by the viewer
                              _staleImageID[imageIDs[i]] = targetImageID;

                              // Remove from file mapping
                              fileMapping.Remove(imageIDs[i]);
                          }

                          imageIDs.RemoveRange(index, imageIDs.Count - index);
                      }

                      imageIDs.Add(targetImageID);
                  }
                  else
                  {
                      DumpPageMapping(sourceImageID);

                      throw new ArgumentException(sourceImageID);
                  }
              }
              else
              {
                  // No changes are made to the image: return the known image ID of the page.
                  var existingIndex = 0;
                  // When the source ID is not found, the page's first image ID is returned.
                  if (imageIDs != null && imageIDs.Count != 0)
                  {
                      var foundIndex = imageIDs.FindIndex(0, v => v.Equals(sourceImageID, StringComparison.InvariantCultureIgnoreCase));

                      if (foundIndex >= 0)
                      {
                          existingIndex = foundIndex;
                      }
                  }

                  resultImageID = pageMapping[new PageKey(jobID, pageNumber)][existingIndex];
              }
          }
          else
          {
              pageMapping[new PageKey(jobID, pageNumber)] = new List<string> { targetImageID };
          }
      }

      // An ID already mapped keeps its first file data; the file name given here is then ignored.
      if (!fileMapping.ContainsKey(resultImageID))
      {
          fileMapping.Add(resultImageID, new ImageFileData { FileName = fileName, JobID = jobID, ImageNumber = pageNumber, ImageID = resultImageID });
      }
      return resultImageID;
    }

    public string AddAnnotatedImage(string targetImageID, string fileName)
    {
      ImageFileData imageFileData;

      // Unknown IDs are ignored and the ID is returned unchanged.
      if (fileMapping.TryGetValue(targetImageID, out imageFileData))
      {
        imageFileData.AnnotatedFilename = fileName;
      }

      return targetImageID;
    }

    public string GetNewImageID()
    {
      return "I_" + this.nextImageIDCounter++.ToString();
    }

    void DumpFileMapping(string imageID)
    {
      foreach (var map in this.fileMapping)
      {
      }
    }

    void DumpPageMapping(string imageID)
    {
      WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 1, "----- P A G E M A P P I N G -----");
      WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 1, "ImageID: " + imageID);
      foreach (var map in this.pageMapping)
      {
        WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 1, "Key.JobId           : " + map.Key.JobID);
        WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 1, string.Format("Key.PageNumber      : {0}", map.Key.PageNumber));

        foreach (var value in map.Value)
        {
          WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 1, "ImageId             : " + value);
        }

        WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 1, "=================");
      }
      WebToolkitTracer.TraceEvent(System.Diagnostics.TraceEventType.Verbose, 1, "--------------------------------------");
    }

    /// <summary>
    /// Retrieves the image data associated with the specified image ID.
    /// </summary>
    /// <param name="imageID"></param>
    public ImageFileData GetImageData(string imageID)
    {
      try
      {
        if (!fileMapping.Keys.Contains(imageID))
        {
          // The image was changed, return a stale image. _staleImageID maps the ID sent to the safe image ID.
          string newImageID;
          // Follows the chain of replacements until an ID that still has file data is reached; a
          // stale ID pointing at itself would loop forever.
          while (_staleImageID.TryGetValue(imageID, out newImageID))
          {
            imageID = newImageID;

            if (fileMapping.Keys.Contains(imageID))
            {
              return fileMapping[imageID];
            }
          }
        }

        return fileMapping[imageID];
      }
      catch (ArgumentException/*ignored*/)
      {
        // When imageID is null
        throw new ISISWebException(ISISWebErrorCode.InvalidArgument);
      }
      catch (System.Collections.Generic.KeyNotFoundException/*ignored*/)
      {
        throw new ISISWebException(ISISWebErrorCode.InvalidArgument);
      }
    }

    /// <summary>
    /// Retrieves the image data associated with the specified image number.
    /// </summary>
    /// <param name="imageNumber"></param>
    public ImageFileData GetImageData(int imageNumber)
    {
      try
      {
        // Several versions can share a page number; ordering by ImageFileData's comparer returns
        // the one with the lowest ID number, or null when none match.
        return (from map in this.fileMapping
                where map.Value.ImageNumber == imageNumber
                select map.Value into image
                orderby image
                select image).FirstOrDefault();
      }
      catch (ArgumentException/*ignored*/)
      {
        throw new ISISWebException(ISISWebErrorCode.InvalidArgument);
      }
      catch (System.Collections.Generic.KeyNotFoundException/*ignored*/)
      {
        throw new ISISWebException(ISISWebErrorCode.InvalidArgument);
      }
    }

    /// <summary>
    /// Retrieves the corresponding images data root from given imageIDs.
    /// </summary>
    /// <param name="imageIDs"></param>
    public ImageFileData[] GetImageDatas(string[] imageIDs)
    {
      // Returns null, not a partial array, when any ID is unknown.
      ImageFileData[] result = null;
      try
      {
        var imageFiles = new List<ImageFileData>();

        foreach (string imageID in imageIDs)
        {
          imageFiles.Add(fileMapping[imageID]);
        }

        result = imageFiles.ToArray();
      }
      catch (System.Collections.Generic.KeyNotFoundException/*ignored*/)
      {
        result = null;
      }

      return result;
    }

    /// <summary>
    /// Deletes the files of entries from startIndex to the end; the list and maps are left for the
    /// caller to update.
    /// </summary>
    private void DeleteImages(List<string> ids, int startIndex)
    {
      if (startIndex >= ids.Count) { return; }

      for (int i = startIndex; i < ids.Count; i++)
      {
        System.IO.File.Delete(this.fileMapping[ids[i]].FileName);
      }
    }
  }
}
