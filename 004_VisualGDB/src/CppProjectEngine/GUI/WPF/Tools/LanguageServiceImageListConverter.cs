/*
 * Turns an image-list wrapper into a WPF bitmap for multi-value bindings, caching the result per
 * wrapped object. Convert reads values[0] as the moniker context and values[1] as the wrapper,
 * then hands off to DoConvert.
 */
using CppProjectEngine.Debugger;
using Dravidor.VSIntegration.Debugger;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace CppProjectEngine.GUI.WPF.Tools
{
    public class LanguageServiceImageListConverter : IMultiValueConverter
    {
        readonly Dictionary<object, BitmapImage> _Cache = new Dictionary<object, BitmapImage>();

        public BitmapImage DoConvert(IImageListWrapper img, ImageMonikerContext ctx)
        {
            // A wrapper with a non-null InnerObject is keyed by that inner object, so separate
            // wrappers around one object share a cache entry. The context is not part of the key,
            // so the first call's context decides the image for all later calls.
            var key = img?.InnerObject ?? img;
            if (!_Cache.TryGetValue(key, out var res))
            {
                var mon = img.ProvideImageMoniker(ctx) as MonikerWrapper;
                if (mon != null && mon.Image != null)
                    res = Dravidor.GUI.WPF.WPFTools.ToWPFImage(mon.Image);
                // A null result is cached too, so a wrapper without an image is not asked again.
                _Cache[key] = res;
            }
            return res;
        }

        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A null key from a null wrapper, or fewer than two values, throws; the catch below
            // turns that into a null result.
            try
            {
                if (values[1] is IImageListWrapper img)
                    return DoConvert(img, values[0] as ImageMonikerContext);
            }
            catch
            { //Binding may temporarily fail
            }
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
