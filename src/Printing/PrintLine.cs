/*
 * Holds one line of printed output with its height and its drawing callback.
 */
using Syrilio.Clifor;
using Syrilio.Common;

namespace Syrilio.Printing;

sealed record PrintLine(float Height,Action<SkiaSharp.SKCanvas,float,float> Draw);
