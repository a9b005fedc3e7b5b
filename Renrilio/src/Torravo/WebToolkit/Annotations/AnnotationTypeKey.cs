/*
 * Keys for annotation kinds, which the settings factory uses to pick a conversion.
 */
namespace Renrilio.Torravo.WebToolkit.Annotations
{
	public enum AnnotationTypeKey
	{
		Arrow,
		Box,
		Highlight,
		Image,
		Line,
		Popup,
		Redact,
		Text,
		Ellipse,
		Polyline,
		Freehand,
		Stamp,
		Comment
	}
}
