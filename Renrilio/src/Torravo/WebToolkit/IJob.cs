using System;
using Renrilio.Torravo.WebToolkit.Annotations;

namespace Renrilio.Torravo.WebToolkit
{
	/// <summary>
	/// Use to designate that this is a remote session's App Domain.
	/// </summary>
	public interface IJob
	{
		/// <summary>
		/// Identifies the job.
		/// </summary>
		string JobID { get; }

		TaskStatus Status { get; }

		bool IsInProgress { get; }

		int NumberOfProcessedImages { get; set; }
		/// <summary>
		/// Stop any processing currently underway.
		/// </summary>
		void Stop();

		/// <summary>
		/// Finished with this session, clean up all the resources, and close the remote AppDomain.
		/// </summary>
		void End();

		/// <summary>
		/// Process an image.
		/// </summary>
		ImageInformation ProcessPage(int imageNumber, string imageID, bool convertToBinary, FileType fileType,
			ImageCompression imageCompression, ImageRotation rotation, int brightness, int contrast,
            uint width, uint height, bool invalidApplicationLicense, 
			bool temporaryExtension, FilterSettings filters);

		/// <summary>
		/// Reads the annotations stored for one image.
		/// </summary>
		ImageInformation GetAnnotations(int imageNumber, string imageId);
		
		ImageInformation EditAnnotations(int imageNumber, string imageId, AnnotationSettings settings);
		
		/// <summary>
		/// Get the metadata.
		/// </summary>
		MetaData GetMetaData(int imageNumber);

		/// <summary>
		/// Clone the specified image.  This is used when the attribute edit need to be made before the image has completed processing.
		/// </summary>
		int CloneImage(ImageFileData fileData, IJob targetJob, string imageIDOrNumber);

        /// <summary>
		/// Since the this object is remoted though MBRO, and it has to returned, you need this method so that
		/// you can reuse the remining fields in this structure to initialize it as a new Job.  Otherwise the wrong Job
		/// is called when making call the methods.
		/// </summary>
		IJob Clone(int jobNumber);

		/// <summary>
		/// Raises any exception the job has recorded, in the caller's context.
		/// </summary>
		void ThrowException();

	}

}
