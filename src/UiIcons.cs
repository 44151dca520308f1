/*
 * Builds small vector icons from pen-drawn geometry on a 24x24 canvas, picked by a kind string,
 * and caches each finished DrawingImage so later requests for that kind return the same shared
 * instance. Get draws a transparent square first, then a switch adds strokes and shapes through
 * two local helpers that share one pen and one ink brush. Unknown kinds fall through to a
 * three-row list icon.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace AplikacijaWindows;

// Ikone sučelja — pero-crteži geometrije (bez datoteka, oštre u svakoj veličini):
// globus (države), TV (kanali), zvijezda (favoriti), sat (nedavno), traka filma,
// TV s antenom (serije), popis (sve ostalo). Gotova slika se zamrzava i dijeli
// iz predmemorije.
public static class UiIcons
{
    /// <summary>
    /// Keys compare ignoring case, so "TV" and "tv" share one entry, matching the lower-cased
    /// switch below.
    /// </summary>
    private static readonly Dictionary<string, DrawingImage> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static DrawingImage Get(string kind)
    {
        if (Cache.TryGetValue(kind, out var cached)) return cached;

        var group = new DrawingGroup();
        var ink = new SolidColorBrush(Color.FromRgb(142, 197, 255)); // #8EC5FF
        var pen = new Pen(ink, 1.7)
        {
            EndLineCap = PenLineCap.Round,
            StartLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        // The transparent 24x24 rectangle fixes the drawing's bounds; without it the image would
        // size to its strokes alone, and icons with different extents would scale unevenly.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
            new RectangleGeometry(new Rect(0, 0, 24, 24))));

        void Line(double x1, double y1, double x2, double y2)
            => group.Children.Add(new GeometryDrawing(null, pen,
                new LineGeometry(new Point(x1, y1), new Point(x2, y2))));

        void Shape(Geometry geometry, Brush? fill = null)
            => group.Children.Add(new GeometryDrawing(fill, pen, geometry));

        // "all" lands in the TV case, not in the list default.
        switch (kind.ToLowerInvariant())
        {
            case "countries" or "globe":
                Shape(new EllipseGeometry(new Point(12, 12), 9, 9));
                Shape(new EllipseGeometry(new Point(12, 12), 4, 9));
                Line(3, 12, 21, 12);
                Line(5, 7, 19, 7);
                Line(5, 17, 19, 17);
                break;
            case "all" or "tv":
                Shape(new RectangleGeometry(new Rect(3, 5, 18, 13), 2, 2));
                Line(8, 2, 12, 5);
                Line(16, 2, 12, 5);
                Line(12, 18, 12, 21);
                Line(8, 21, 16, 21);
                break;
            case "favorites":
                Shape(Geometry.Parse(
                    "M12,3 L14.8,8.8 21.2,9.7 16.6,14.2 17.7,20.6 12,17.6 6.3,20.6 7.4,14.2 2.8,9.7 9.2,8.8 Z"));
                break;
            case "recent":
                Shape(new EllipseGeometry(new Point(12, 12), 9, 9));
                Line(12, 6, 12, 12);
                Line(12, 12, 17, 15);
                break;
            case "movies":
                Shape(new RectangleGeometry(new Rect(3, 3, 18, 18), 2, 2));
                Line(7, 3, 7, 21);
                Line(17, 3, 17, 21);
                // y takes 7, 12 and 17, giving three sprocket marks on each side strip.
                for (var y = 7; y <= 17; y += 5)
                {
                    Line(3, y, 7, y);
                    Line(17, y, 21, y);
                }
                // Passing ink as fill makes the play triangle solid, unlike the outlined shapes.
                Shape(Geometry.Parse("M10,8 L15,12 10,16 Z"), ink);
                break;
            case "series":
                Shape(new RectangleGeometry(new Rect(3, 7, 18, 14), 2, 2));
                Line(5, 4, 19, 4);
                Line(7, 1, 17, 1);
                Shape(Geometry.Parse("M10,11 L15,14 10,17 Z"), ink);
                break;
            default: // popis i sve nepoznato
                // Rows at 5, 12 and 19 each get a dot of radius 1 and a line from 9 to 21.
                foreach (var y in new[] { 5, 12, 19 })
                {
                    Shape(new EllipseGeometry(new Point(4, y), 1, 1), ink);
                    Line(9, y, 21, y);
                }
                break;
        }

        var icon = new DrawingImage(group);
        // A frozen image is read-only and can be shared by many elements and threads, which the
        // cache relies on.
        icon.Freeze();
        Cache[kind] = icon;
        return icon;
    }
}
