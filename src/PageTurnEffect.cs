using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoEffect
{
    /// <summary>
    /// Turns the right page of an open book laid out on a canvas: spread 0 on top (left page,
    /// right page), spread 1 beneath it. The right page's bottom-right corner is lifted towards
    /// the middle of the spine and folded back, showing the next left page as its back.
    /// </summary>
    public class PageTurnEffect
    {
        public double Sensitivity = 1;
        public bool _turning = false;

        List<Canvas[]> _spreads = new List<Canvas[]>();
        Canvas _canvas;
        int _backZIndex;

        public void AddSpread(Canvas left, Canvas right)
        {
            _spreads.Add(new Canvas[] { left, right });
        }

        public void Initialize(Canvas canvas)
        {
            _canvas = canvas;
            _backZIndex = Canvas.GetZIndex(_spreads[1][0]);
        }

        /// <summary>
        /// The canvas, drawn with the corner lifted by value * Sensitivity pixels (the flat book
        /// while _turning is false). Each call starts from the flat book.
        /// </summary>
        public WriteableBitmap TurnPage(double value)
        {
            Canvas page = _spreads[0][1];
            Canvas back = _spreads[1][0];
            page.Clip = null;
            back.Clip = null;
            back.RenderTransform = null;
            Canvas.SetZIndex(back, _backZIndex);

            double width = _canvas.Width;
            double height = _canvas.Height;
            double spine = width / 2;
            double lift = value * Sensitivity;

            if (_turning && lift > 0)
            {
                // The corner's path, from (width, height) towards the middle of the spine.
                double pathX = spine - width;
                double pathY = height / 2 - height;
                double pathLength = Math.Sqrt(pathX * pathX + pathY * pathY);
                Point direction = new Point(pathX / pathLength, pathY / pathLength);

                // The fold: half-way along the corner's path, at right angles to it.
                Point fold = new Point(width + direction.X * lift / 2, height + direction.Y * lift / 2);

                // The page keeps the part on the spine's side of the fold (in its own coordinates).
                List<Point> kept = ClipPage(spine, width, height, fold, direction, 1);
                page.Clip = MakeGeometry(kept, -spine);

                // The turned part, mirrored about the spine, is where the back page's picture of it
                // lies; mirroring it about the spine and then about the fold lays it onto where the
                // turned part now lies.
                List<Point> turned = ClipPage(spine, width, height, fold, direction, -1);
                for (int i = 0; i < turned.Count; i++)
                {
                    turned[i] = new Point(2 * spine - turned[i].X, turned[i].Y);
                }
                back.Clip = MakeGeometry(turned, 0);

                // Mirror about the fold: p - 2 ((p - fold) . n) n, n the path's direction.
                double nx = direction.X;
                double ny = direction.Y;
                double c = fold.X * nx + fold.Y * ny;
                double m11 = 1 - 2 * nx * nx;
                double m12 = -2 * nx * ny;
                double m22 = 1 - 2 * ny * ny;

                // First x -> 2 * spine - x, then the mirror about the fold.
                MatrixTransform transform = new MatrixTransform();
                transform.Matrix = new Matrix(-m11, -m12, m12, m22, 2 * spine * m11 + 2 * nx * c, 2 * spine * m12 + 2 * ny * c);
                back.RenderTransform = transform;
                Canvas.SetZIndex(back, _canvas.Children.Count);
            }

            _canvas.Measure(new Size(width, height));
            _canvas.Arrange(new Rect(0, 0, width, height));
            WriteableBitmap bitmap = new WriteableBitmap(_canvas, null);
            bitmap.Invalidate();
            return bitmap;
        }

        /// <summary>
        /// The corners of the part of the right page (from the spine to width, 0 to height) on
        /// one side of the fold: side 1 towards the spine, -1 towards the corner.
        /// </summary>
        List<Point> ClipPage(double spine, double width, double height, Point fold, Point direction, int side)
        {
            Point[] corners = { new Point(spine, 0), new Point(width, 0), new Point(width, height), new Point(spine, height) };
            List<Point> points = new List<Point>();
            for (int i = 0; i < corners.Length; i++)
            {
                Point a = corners[i];
                Point b = corners[(i + 1) % corners.Length];
                double da = side * ((a.X - fold.X) * direction.X + (a.Y - fold.Y) * direction.Y);
                double db = side * ((b.X - fold.X) * direction.X + (b.Y - fold.Y) * direction.Y);
                if (da >= 0)
                {
                    points.Add(a);
                }
                if ((da >= 0) != (db >= 0))
                {
                    double t = da / (da - db);
                    points.Add(new Point(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y)));
                }
            }
            return points;
        }

        PathGeometry MakeGeometry(List<Point> points, double offsetX)
        {
            PathGeometry geometry = new PathGeometry();
            if (points.Count == 0)
            {
                return geometry;
            }
            PathFigure figure = new PathFigure();
            figure.StartPoint = new Point(points[0].X + offsetX, points[0].Y);
            figure.IsClosed = true;
            for (int i = 1; i < points.Count; i++)
            {
                LineSegment segment = new LineSegment();
                segment.Point = new Point(points[i].X + offsetX, points[i].Y);
                figure.Segments.Add(segment);
            }
            geometry.Figures.Add(figure);
            return geometry;
        }
    }
}
