/*
 * Names three annotation format styles: none, PixTools and CoreCapture.
 */
namespace Renrilio.Torravo.WebToolkit.Annotations
{
	public enum AnnotationFormatStyle
	{
		None,
		PixTools,
		CoreCapture
	}
}
