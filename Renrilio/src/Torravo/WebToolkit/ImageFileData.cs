using System;
using System.Collections.Generic;

namespace Renrilio.Torravo.WebToolkit
{
  /// <summary>
  /// Image data item.
  /// </summary>
  public class ImageFileData : IEquatable<ImageFileData>, IComparable<ImageFileData>
  {
    /// <summary>Gets or sets the JobID.</summary>
    /// <value>Represents the job ID.</value>
    public string JobID { get; set; }

    /// <summary>Gets or sets the page number.</summary>
    /// <value>Represents the page number.</value>
    public int ImageNumber { get; set; }

    /// <summary>Gets or sets the image id.</summary>
    /// <value>Represents the image ID.</value>
    public string ImageID { get; set; }

    /// <summary>Gets or sets the filename.</summary>
    /// <value>Represents the full path of the image file.</value>
    public string FileName { get; set; }

    /// <summary>Gets or sets the annotated filename.</summary>
    /// <value>Represents the full path of the annotated image file.</value>
    public string AnnotatedFilename { get; set; }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
      return Equals(obj as ImageFileData);
    }

    /// <inheritdoc />
    public bool Equals(ImageFileData other)
    {
      // Equality uses job, page and file name, compared case-insensitively; a null JobID or
      // FileName on the other item throws.
      return other != null
             && other.JobID.Equals(JobID, StringComparison.InvariantCultureIgnoreCase)
             && other.ImageNumber == ImageNumber
             && other.FileName.Equals(FileName, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
      var hashCode = -478667881;
      // The hash also mixes ImageID and uses case-sensitive string hashes, so it is not in step
      // with Equals for items that differ only in those.
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(JobID);
      hashCode = hashCode * -1521134295 + ImageNumber.GetHashCode();
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ImageID);
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FileName);
      return hashCode;
    }

    /// <inheritdoc />
    int IComparable<ImageFileData>.CompareTo(ImageFileData other)
    {
      // Generally speaking the ImageID is a string with the following format: "I_1111"
      var prefix = "I_";

      var thisID = int.Parse(this.ImageID.Replace(prefix, ""));
      var otherID = int.Parse(other.ImageID.Replace(prefix, ""));

      return (thisID - otherID);
    }
  }
}
