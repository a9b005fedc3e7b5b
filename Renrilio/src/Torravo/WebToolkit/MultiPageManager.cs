using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Renrilio.Torravo.WebCaptureInterfaces;
using PixTools;
using PixTools.PixIp;
using PixTools.PixImaging;
using PixTools.Annotation;
using PixTools.PixCore;

namespace Renrilio.Torravo.WebToolkit
{
	public class MultiPageManager
	{
		/// <summary>
		/// Set by CreateMultipageFile and read by the worker thread it starts, so each must be
		/// assigned before the thread starts.
		/// </summary>
		ImageFileData[] idList;
		FileType multiPageFileType;
		string imageURL;
		Session session;

		public string CreateMultipageFile(Session sessionObj, FileType fileType, ImageFileData[] idList, string tokenID)
		{
			WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, string.Format("CreateMultipageFile: fileType={0}, " +
																																"idList={1}, tokenID={2}", fileType, idList, tokenID));			
			session = sessionObj;
			multiPageFileType = fileType;
			this.idList = idList;
			// The token's state is reset before the worker starts, so a poller sees zero processed
			// pages out of the full count; a null list counts as zero pages.
			Session.MultipageAsyncState state = (Session.MultipageAsyncState)session.GetAsyncState(tokenID);
			state.NumberOfProcessedPages = 0;
			state.NumberOfPages = (idList == null) ? 0 : idList.Length;
			state.FileType = fileType;
			imageURL = Common.GetInternalFilename(session.SessionID, session.SessionID + "_Multipage Files", 0, true, Common.GetExtension(multiPageFileType), "");
			// Any old file at this path is removed so the worker's page writes do not start on top
			// of it.
			if (File.Exists(imageURL))
				File.Delete(imageURL);

			Thread multipageThread = new Thread(new ParameterizedThreadStart(GetMultipageFileThreadWrapper));
			multipageThread.Start(tokenID);

			// Returned while the worker may still be writing; the file is complete only once the
			// state reports Completed.
			return imageURL;
		}

		private void HandleException(Session.MultipageAsyncState state, Exception ex)
		{
			// The exception is kept on the shared session, so a later failure overwrites an
			// earlier one.
			session.SessionException = ex;
			state.TaskStatus = TaskStatus.Error;

			WebToolkitTracer.TraceEvent(TraceEventType.Verbose, 1, ex.Message);
		}

		private void GetMultipageFileThreadWrapper(object tokenString)
		{
			Thread.CurrentThread.Name = "Get Multipage ImageURL";
			string tokenID = (string)tokenString;
			Session.MultipageAsyncState state = (Session.MultipageAsyncState)session.GetAsyncState(tokenID);

			try
			{
				// A null list is reported as an InvalidArgument error and no file is written.
				if (idList != null)
				{
					GetMultipageFileThread(state);
                    state.TaskStatus = TaskStatus.Completed;
				}
				else
					HandleException(state, new ISISWebException(ISISWebErrorCode.InvalidArgument));
			}
			catch (Exception ex)
			{
				HandleException(state, ex);
			}
			finally
			{
                // Any exit that leaves the status InProgress ends as Error.
                if (state.TaskStatus == TaskStatus.InProgress)
                    state.TaskStatus = TaskStatus.Error;
			}

		}

		private void GetMultipageFileThread(Session.MultipageAsyncState state)
		{
			// Output page index, bumped once per saved page, so pages keep list order: the third
			// entry becomes page 2.
			int pageNumber = 0;
			foreach (ImageFileData currentIFD in idList)
			{
				PixImage image = null;
				// An exception on any page stops the loop; pages already written stay in the file
				// and the wrapper marks the state Error.
				try
				{
					image = new PixImage(currentIFD.FileName, 0, new ObfuscateIO(session.SessionID));

                    // Counted once the page opens but before it is saved, so a failed save still
                    // leaves it counted.
                    state.NumberOfProcessedPages++;
					var compression = image.StorageInformation.CompressionSettings.Compression;

					// Pages with no recorded compression are written with PackBits; others keep
					// their source compression.
					if (compression == PixCompression.Undefined)
					compression = PixCompression.PackBits;

					// conversion image by setting fileType and compression type
                PixImageStorage.Save(image, (PixFileType)multiPageFileType, imageURL, pageNumber++, new PixCompressionSettings(PixTools.ColorFormat.Empty, compression), OpenFileMode.Multi, new ObfuscateIO(session.SessionID)).Dispose();
				}
				finally
				{
					if (image != null)
						image.Dispose();
				}
			}
		}

	}

	/// <summary>
	/// File I/O hooks for PixTools that XOR each byte with a key byte from a session-derived code
	/// plus the byte's absolute file position. XOR undoes itself, so one instance both encodes on
	/// write and decodes on read. Data must be read with the same session ID it was written with.
	/// </summary>
	public class ObfuscateIO : IReplaceableIO
	{
		public ObfuscateIO(string key)
		{
			// Field initializers run first, so code starts from its fixed seed and each key
			// character is folded in; in the default unchecked context the long arithmetic wraps
			// instead of throwing.
			foreach (char c in key)
				code = ((code * 129) + (c * 30331));
		}

		// IReplaceableIO Members
		public object Create(string fileName, PixFileType type)
		{
			return File.Create(fileName);
		}
		public object Open(string fileName, PixFileType type, PixFileAccess access, PixFileShare share)
		{
			// Ignores the requested access and share; FileMode.Open alone opens read-write and
			// throws if the file is missing.
			return File.Open(fileName, FileMode.Open);
		}
		public bool Close(object file)
		{
			using (var stream = (FileStream)file)
            {
                stream.Close();
            }

			return true;
		}
		public int Read(object file, byte[] buffer, int count)
		{
			// The position is taken before reading because each byte's key depends on where it
			// sits in the file; the whole buffer is transformed, but only the first res bytes hold
			// data.
			int offset = (int)((FileStream)file).Position;
			int res = ((FileStream)file).Read(buffer, 0, count);
			ObfuscateBytes(buffer, offset);
			return res;
		}
		public bool Write(object file, byte[] buffer)
		{
			int offset = (int)((FileStream)file).Position;
			// Works on a copy so the caller's buffer keeps its plain bytes.
			byte[] newBuffer = new byte[buffer.Length];
			buffer.CopyTo(newBuffer, 0);
			ObfuscateBytes(newBuffer, offset);
			((FileStream)file).Write(newBuffer, 0, newBuffer.Length);
			return true;
		}
		public int Seek(object file, int offset, SeekOrigin origin)
		{
			// Positions pass through unchanged; later reads and writes recompute the key from the
			// new position.
			return (int)((FileStream)file).Seek(offset, origin);
		}
		public bool Unlink(string fileName)
		{
			File.Delete(fileName);
			return true;
		}
		public string NormalizeFileName(string fileName)
		{
			return fileName;
		}

		/// <summary>
		/// Returns a new MemoryStream with the whole input transformed from position 0, using the
		/// running offset so it matches what Write puts on disk. Both streams are rewound, the
		/// input must be seekable, and the caller owns the result.
		/// </summary>
		public Stream ObfuscateStream(Stream stream)
		{
			MemoryStream ms = new MemoryStream();
			int offset = 0;
			int count = 64 * 1024;
			byte[] buffer = new byte[count];
			stream.Seek(0, SeekOrigin.Begin);
			ms.Seek(0, SeekOrigin.Begin);
			int bytesRead;
			while ((bytesRead = stream.Read(buffer, 0, count)) > 0)
			{
				ObfuscateBytes(buffer, offset);
				offset += bytesRead;
				ms.Write(buffer, 0, bytesRead);
			}
			stream.Position = 0;
			ms.Position = 0;
			return ms;
		}

		private void ObfuscateBytes(byte[] data, int offset)
		{
			// With testMode false each byte is XORed with the low byte of code + offset + i; for
			// example the byte at file position 10 uses (code + 10) & 0xFF, so applying it twice
			// restores the data.
			if (!testMode)
				for (int i = 0; i < data.Length; i++)
					data[i] = (byte)(data[i] ^ (int)((code + offset + i) & 0xFF));
		}

		private bool testMode = false;
		private long code = 0x13CCD509;
	}
}
