using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AplikacijaWindows;

// Zastavice u popisu zemalja: PNG iz paketa po ISO 3166-1 alpha-2 šifri.
// Bez slike se crtaju pruge u bojama poznatih zastava (DE/FR/IT/NL/AT/PL/UA),
// a sve ostalo dobiva grubi globus.
public sealed class CountryFlagConverter : IValueConverter
{
    private static readonly Dictionary<string, ImageSource> Cache = [];

    public object Convert(object? value, System.Type targetType,
        object parameter, System.Globalization.CultureInfo culture)
    {
        // Null becomes an empty name; trimming and lowering make the cache key and the comparisons
        // below independent of case and stray spaces.
        var name = (value?.ToString() ?? "").Trim().ToLowerInvariant();
        if (Cache.TryGetValue(name, out var cached)) return cached;

        // Posebni redci — pravom monohromatskom ikonom (globus/TV/svi), ne čorbom boja
        if (name is "sve države" or "sve drzave" or "all countries") return UiIcons.Get("countries");
        if (name is "svi kanali" or "all channels") return UiIcons.Get("tv");
        if (name is "sve" or "all") return UiIcons.Get("list");

        var code = StationArtwork.CountryCode(name);
        if (code != null)
        {
            // Zastave su PNG resursi u paketu, učitani kao obične bitmape.
            try
            {
                // A missing flag resource surfaces as an IOException and drops to the stripes or
                // globe below.
                var png = new BitmapImage(new Uri(
                    $"pack://application:,,,/AplikacijaWindows.App;component/Assets/Flags/{code}.png"));
                png.Freeze();
                Cache[name] = png;
                return png;
            }
            catch (System.IO.IOException)
            {
                // Nema resursa — crta se paleta boja ili globus.
            }
        }

        // Stripes divide a 30×20 box evenly: three fields give 10-wide columns or rows about 6.67
        // high.
        var fields = FlagFields(name, out var horizontal);
        var group = new DrawingGroup();
        if (fields != null)
            for (var i = 0; i < fields.Length; i++)
                group.Children.Add(new GeometryDrawing(
                    (Brush)new BrushConverter().ConvertFromString(fields[i])!, null,
                    new RectangleGeometry(horizontal
                        ? new Rect(i * 30.0 / fields.Length, 0, 30.0 / fields.Length, 20)
                        : new Rect(0, i * 20.0 / fields.Length, 30, 20.0 / fields.Length))));
        else
        {
            // ostalo → grubi globus: obris, meridijan i ekvator
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new Rect(0, 0, 30, 20))));
            var pen = new Pen(Brushes.LightSteelBlue, 1.3);
            group.Children.Add(new GeometryDrawing(null, pen, new EllipseGeometry(new Point(15, 10), 9, 9)));
            group.Children.Add(new GeometryDrawing(null, pen, new EllipseGeometry(new Point(15, 10), 4, 9)));
            group.Children.Add(new GeometryDrawing(null, pen, new LineGeometry(new Point(6, 10), new Point(24, 10))));
        }
        var flag = new DrawingImage(group);
        flag.Freeze(); // može se dijeliti između više redaka
        Cache[name] = flag;
        return flag;
    }

    // Boje pruga za zastave bez slike; null → globus. Francuska i Italija imaju
    // okomite pruge, ostale vodoravne.
    private static string[]? FlagFields(string name, out bool horizontal)
    {
        horizontal = false;
        // Substring tests are checked in order, so the first match wins; " de" matches any name
        // with a word starting "de" after a space.
        if (name.Contains("germany") || name.Contains("deutschland") || name.Contains("njema") ||
            name.Contains("german") || name.Contains(" de") || name == "de")
        {
            return ["#161616", "#DE202B", "#FFCC00"];
        }
        if (name.Contains("franc") || name == "fr")
        {
            // Here "horizontal" means the fields are laid side by side, producing vertical
            // stripes.
            horizontal = true;
            return ["#0055A4", "#FFFFFF", "#EF4135"];
        }
        if (name.Contains("ital") || name == "it")
        {
            horizontal = true;
            return ["#009246", "#FFFFFF", "#CE2B37"];
        }
        if (name.Contains("nether") || name.Contains("holand") || name == "nl") return ["#AE1C28", "#FFFFFF", "#21468B"];
        // Austria repeats red in the outer fields to get red-white-red from the three-field split.
        if (name.Contains("austria") || name.Contains("austrij") || name == "at") return ["#ED2939", "#FFFFFF", "#ED2939"];
        if (name.Contains("poland") || name.Contains("polj") || name == "pl") return ["#FFFFFF", "#DC143C"];
        if (name.Contains("ukraine") || name.Contains("ukraj") || name == "ua") return ["#0057B7", "#FFD700"];
        return null;
    }

    /// <summary>
    /// Flags are display only, so nothing is written back to the source.
    /// </summary>
    public object ConvertBack(object value, System.Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
