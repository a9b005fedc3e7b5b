/*
 * Converts annotation items into serialisable settings objects that hold colours as lowercase hex
 * ARGB strings. Items come from one of three sources: a document loaded by index from an
 * annotation file, a caller's sequence, or a JSON file of already-built settings read through a
 * keyed reader. Each item is looked up by its exact runtime type in _knownTypes. After the common
 * position, size, back colour, visibility and metadata are copied, the key picks the Transfer
 * routine that copies the type-specific parts. The nested helpers return null for parts with
 * nothing to show, such as an invisible line or a blank caption.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using PixTools.Annotation;

namespace Renrilio.Torravo.WebToolkit.Annotations
{
	internal class AnnotationSettingsFactory
	{
		public static AnnotationSettings CreateAnnotationSettings(string filename, int imageIndex)
		{
			try
			{
                // With 3 documents, indices 0 to 2 load; an index of 3 or -1 skips loading and
                // returns null.
                int documentCount = PixTools.Annotation.PixImageAnnotationStorage.GetDocumentCount(filename);
                if (documentCount > 0 && imageIndex >= 0 && imageIndex < documentCount)
                {
                    var document = PixTools.Annotation.PixImageAnnotationStorage.Load(filename, imageIndex);
                    List<AnnotationItem> items = new List<AnnotationItem>();
                    foreach (var item in document.Items)
                    {
                        items.Add(item);
                    }
                    return CreateAnnotationSettings(items);
                }
			}
			catch (Exception)
			{
			}

            // Reached on an index out of range, on a file with no documents, or after any
            // exception while counting or loading, since the empty catch absorbs it.
            return null;
		}

		public static AnnotationSettings CreateAnnotationSettings(IEnumerable<AnnotationItem> items)
		{
			var settings = new AnnotationSettings();
			// Null input yields an empty array rather than a null Annotations field.
			if (items == null)
			{
				settings.Annotations = new AnnotationItemSettings[0];
			}
			else
			{
				_idCount.Clear();
				// Count() walks the sequence once to size the array and foreach walks it again, so
				// items must yield the same elements on both passes.
				settings.Annotations = new AnnotationItemSettings[items.Count()];
				int itemOffset = 0;
				foreach (AnnotationItem item in items)
				{
					settings.Annotations[itemOffset++] = CreateAnnotationItemSettings(item);
				}
			}

			return settings;
		}

		/// <summary>
		/// Reads the whole file and decodes it as UTF-8. It then re-encodes the text to bytes and
		/// deserialises them as AnnotationSettings JSON with DataContractJsonSerializer.
		/// </summary>
		public static AnnotationSettings CreateAnnotationSettings(string filename, string obfuscationKey)
		{
			var settingsString = string.Empty;
            using (var inFile = File.OpenRead(filename))
            {
                var buffer = new byte[inFile.Length];
                // Reads as many bytes as the file holds into buffer, through the reader built from
                // the given key.
                new ObfuscateIO(obfuscationKey).Read(inFile, buffer, buffer.Length);
                settingsString = System.Text.Encoding.UTF8.GetString(buffer);
                inFile.Close();
            }

            AnnotationSettings resultSettings = null;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(settingsString)))
            {
                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(AnnotationSettings));
                resultSettings = (ser.ReadObject(stream) as AnnotationSettings);
            }

            // A null result, or one that is not AnnotationSettings, becomes an empty settings
            // object, so a returned value is never null.
            return resultSettings ?? new AnnotationSettings() { Annotations = new AnnotationItemSettings[0] };
		}

		public static AnnotationItemSettings CreateAnnotationItemSettings(AnnotationItem item)
		{
			var settings = new AnnotationItemSettings();
			// When the item's type is unknown, the returned settings keep only their default
			// values.
			CreateAnnotationItemSettingsInternal(item, ref settings);
			return settings;
		}

		private static void CreateAnnotationItemSettingsInternal(AnnotationItem annotation,
			ref AnnotationItemSettings settings)
		{
		    AnnotationTypeKey typeKey;

			var annotationType = annotation.GetType();
		    // The lookup is by exact runtime type, so an unlisted class gets no fields set, even
		    // when it derives from a listed one.
		    if (_knownTypes.TryGetValue(annotationType, out typeKey))
		    {
				// The type name loses "Annotation": ArrowAnnotation becomes "Arrow" and
				// HighlightAnnotation becomes "Highlight". The Image and Popup cases overwrite
				// this name below.
				settings.Type = annotationType.Name.Replace("Annotation", ""); 

		        settings.X = annotation.Location.X;
		        settings.Y = annotation.Location.Y;
		        settings.Width = annotation.Size.Width;
		        settings.Height = annotation.Size.Height;

		        // ToArgb followed by x8 gives eight lowercase hex digits, so opaque red 0xFFFF0000
		        // becomes "ffff0000".
		        settings.BackColor = annotation.BackColor.ToArgb().ToString("x8");
		        settings.Visible = annotation.Visible;
		        settings.Metadata = GetMetadataSettings(annotation);

		        switch (typeKey)
		        {
		            case AnnotationTypeKey.Image:
		                // Image items are reported as "Stamp".
		                settings.Type = "Stamp";

		                TransferImageAnnotations(annotation as ImageAnnotation, ref settings);
		                break;

		            case AnnotationTypeKey.Box:
		                TransferBoxAnnotations(annotation as BoxAnnotation, ref settings);
		                break;

                    case AnnotationTypeKey.Redact:
                        TransferBoxAnnotations(annotation as BoxAnnotation, ref settings);
                        break;

                    case AnnotationTypeKey.Popup:
		                // Popup items are reported as "Comment" and also carry image settings
		                // through TransferImageAnnotations.
		                settings.Type = "Comment";

		                TransferPopupAnnotations(annotation as PopupAnnotation, ref settings);
		                break;

		            case AnnotationTypeKey.Line:
					    // Line, Polyline and Freehand share one routine that copies only line
					    // style and points.
					    TransferLineAnnotations(annotation as PolylineAnnotation, ref settings);
					    break;

                    case AnnotationTypeKey.Polyline:
                        TransferLineAnnotations(annotation as PolylineAnnotation, ref settings);
                        break;

                    case AnnotationTypeKey.Arrow:
		                TransferArrowAnnotations(annotation as ArrowAnnotation, ref settings);
		                break;

		            case AnnotationTypeKey.Highlight:
		                TransferBoxAnnotations(annotation as BoxAnnotation, ref settings);
		                break;

		            case AnnotationTypeKey.Ellipse:
		                TransferBoxAnnotations(annotation as BoxAnnotation, ref settings);
		                break;

		            case AnnotationTypeKey.Freehand:
		                TransferLineAnnotations(annotation as PolylineAnnotation, ref settings);
		                break;

		            case AnnotationTypeKey.Text:
		                TransferTextAnnotations(annotation as TextAnnotation, ref settings);
		                break;

		            // Each of the eleven keys in _knownTypes has its own case above, and Stamp and
		            // Comment never come from that table.
		            default:
		                break;
		        }
		    }
		}

        /// <summary>
        /// Saves the image as PNG and prefixes a data URL header. A null image gives null. An
        /// OutOfMemoryException or ArgumentNullException from Save gives that exception's message
        /// text in place of a data URL.
        /// </summary>
        private static string ConvertImageToBase64String(Image image)
        {
            string imageBase64String = null;

            if (image != null)
            {
                try
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        imageBase64String = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
                catch (OutOfMemoryException exc)
                {
                    imageBase64String = exc.Message;
                }
                catch (ArgumentNullException exc)
                {
                    imageBase64String = exc.Message;
                }
            }

            return imageBase64String;
        }

        private static void TransferImageAnnotations(ImageAnnotation imageAnnotation, ref AnnotationItemSettings settings)
		{
			settings.Image = new ImageAnnotationSettings();
            settings.Image.ImageBase64 = ConvertImageToBase64String(imageAnnotation.Image.Image);
            settings.Image.UseDropout = imageAnnotation.Image.UseDropout;
			// Enumerations are sent as their integer values, here and in the helpers below.
			settings.Image.Orientation = (int) imageAnnotation.Image.Orientation;
			settings.Image.DropoutColor = imageAnnotation.Image.DropoutColor.ToArgb().ToString("x8");
		}

		private static void TransferBoxAnnotations(BoxAnnotation annotation, ref AnnotationItemSettings settings)
		{
			settings.Caption = GetCaptionSettings(annotation.Caption);
			settings.Border = GetLineSettings(annotation.Border);
		}

		private static void TransferPopupAnnotations(PopupAnnotation annotation, ref AnnotationItemSettings settings)
		{
			settings.Text = GetTextSettings(annotation.Text);
			settings.Caption = GetCaptionSettings(annotation.Caption);
			TransferImageAnnotations(annotation, ref settings);
		}

		private static void TransferArrowAnnotations(ArrowAnnotation annotation, ref AnnotationItemSettings settings)
		{
			settings.Line = GetLineSettings(annotation.Line);
			settings.Points = GetPointSettings(annotation.Points);
			settings.HeadTip = GetArrowTipSettings(annotation.HeadTip);
			settings.TailTip = GetArrowTipSettings(annotation.TailTip);
		}

		private static void TransferLineAnnotations(PolylineAnnotation annotation, ref AnnotationItemSettings settings)
		{
			settings.Line = GetLineSettings(annotation.Line);
			settings.Points = GetPointSettings(annotation.Points);
		}

		private static void TransferTextAnnotations(TextAnnotation annotation, ref AnnotationItemSettings settings)
		{
			settings.Text = GetTextSettings(annotation.Text);
			settings.Border = GetLineSettings(annotation.Border);
		}

		private static TextAnnotationSettings GetTextSettings(ItemText text)
		{
			var settings = new TextAnnotationSettings();
			settings.Text = text.Text;
			settings.Color = text.Color.ToArgb().ToString("x8");
			settings.HorizontalAlignment = (int) text.HorizontalAlignment;
			settings.VerticalAlignment = (int) text.VerticalAlignment;
			settings.Orientation = (int) text.Orientation;
			settings.FontInfo = GetFontSettings(text.FontInfo);

			return settings;
		}

		private static CaptionAnnotationSettings GetCaptionSettings(ItemCaption caption)
		{
			var settings = new CaptionAnnotationSettings();
			// Blank or whitespace caption text returns null, so no caption settings are emitted.
			if (!string.IsNullOrWhiteSpace(caption.Text.Text))
			{
				settings.Text = GetTextSettings(caption.Text);
				settings.BackColor = caption.BackColor.ToArgb().ToString("x8");
				settings.HorizontalAnchor = (int) caption.HorizontalAnchor;
				settings.VerticalAnchor = (int) caption.VerticalAnchor;
				settings.Relative = caption.Relative;
				settings.Visible = caption.Visible;
				settings.ReferenceOrientation = (int) caption.ReferenceOrientation;
				settings.Offset = new PointAnnotationSettings();
				settings.Offset.X = caption.Offset.X;
				settings.Offset.Y = caption.Offset.Y;
				return settings;
			}

			return null;
		}

		private static FontAnnotationSettings GetFontSettings(FontInfo font)
		{
			var settings = new FontAnnotationSettings();
			settings.Name = font.Name;
			settings.Size = font.Size;
			settings.Style = (int) font.Style;
			settings.WidthScale = font.WidthScale;
			return settings;
		}

		private static LineAnnotationSettings GetLineSettings(ItemLine line)
		{
			// An invisible line returns null, so Visible is always true in any
			// LineAnnotationSettings this returns.
			if (line.Visible == true)
			{
				var settings = new LineAnnotationSettings();
				settings.Color = line.Color.ToArgb().ToString("x8");
				settings.DashStyle = (int) line.DashStyle;
				settings.Visible = line.Visible;
				settings.Width = line.Width;

				return settings;
			}

			return null;
		}

		private static PointsAnnotationSettings GetPointSettings(ItemPoints points)
		{
			var settings = new PointsAnnotationSettings();
			settings.Closed = points.Closed;
			// Points are copied in order, and an empty point list yields an empty array.
			settings.Points = new PointAnnotationSettings[points.Points.Count];
			var pointArray = points.Points.ToArray();

			for (int index = 0; index < points.Points.Count; index++)
			{
				var curPointSettings = new PointAnnotationSettings();
				curPointSettings.X = pointArray[index].X;
				curPointSettings.Y = pointArray[index].Y;
				settings.Points[index] = curPointSettings;
			}

			return settings;
		}

		private static ArrowTipAnnotationSettings GetArrowTipSettings(ItemArrowTip tip)
		{
			var settings = new ArrowTipAnnotationSettings();
			settings.Visible = tip.Visible;
			settings.FillColor = tip.FillColor.ToArgb().ToString("x8");
			settings.FrameColor = tip.FrameColor.ToArgb().ToString("x8");
			settings.FrameWidth = tip.FrameWidth;
			settings.Length = tip.Length;
			settings.Angle = (float) tip.Angle;
			settings.Closed = tip.Closed;
			return settings;
		}

		private static AnnotationMetadataSettings GetMetadataSettings(AnnotationItem annotation)
		{
			AnnotationMetadataSettings settings = null;
            object text = null;
			// Metadata is built only when PersistentUserData holds a non-blank "user" entry;
			// otherwise the result is null.
			if (annotation.PersistentUserData.Count > 0 && annotation.PersistentUserData.TryGetValue("user", out text))
			{
			    if (!string.IsNullOrWhiteSpace((string) text))
			    {
                    settings = new AnnotationMetadataSettings();
			        settings.User = (string)text;

			        if (annotation.PersistentUserData.TryGetValue("date", out text))
			        {
				        var date = (string) text;
						// "", "now" or "auto" is replaced by the local time at conversion,
						// formatted as yyyy-MM-dd HH:mm:ss. Any other string passes through
						// unchanged, and a missing "date" entry leaves Date unset.
						if (date == "" || (string) text == "now" || (string) text == "auto")
						{
							settings.Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
						}
						else
						{
							settings.Date = (string)text;
						}
					}
				}
			}

			return settings;
		}

		/// <summary>
		/// Maps exact annotation classes to keys. Only the classes listed here produce populated
		/// settings.
		/// </summary>
		private static Dictionary<Type, AnnotationTypeKey> _knownTypes = new Dictionary<Type, AnnotationTypeKey>()
		{
			{typeof(ArrowAnnotation), AnnotationTypeKey.Arrow},
			{typeof(BoxAnnotation), AnnotationTypeKey.Box},
			{typeof(EllipseAnnotation), AnnotationTypeKey.Ellipse},
			{typeof(FreehandAnnotation), AnnotationTypeKey.Freehand},
			{typeof(HighlightAnnotation), AnnotationTypeKey.Highlight},
			{typeof(ImageAnnotation), AnnotationTypeKey.Image},
			{typeof(LineAnnotation), AnnotationTypeKey.Line},
			{typeof(PolylineAnnotation), AnnotationTypeKey.Polyline},
			{typeof(PopupAnnotation), AnnotationTypeKey.Popup},
			{typeof(RedactAnnotation), AnnotationTypeKey.Redact},
			{typeof(TextAnnotation), AnnotationTypeKey.Text}
		};

        private static Dictionary<string, int> _idCount = new Dictionary<string, int>();
    }
}
