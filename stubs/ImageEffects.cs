// Stand-in for the image-effects library the program was written against (namespace
// Viscomsoft.Silverlight.ImageEffect), which can't be had. It holds only the members MainPage
// calls, each doing its own pixel work on WriteableBitmap.Pixels (premultiplied ARGB ints):
// every effect keeps each pixel's alpha byte and clamps the colour channels to 0-255.
using System;
using System.Windows.Media.Imaging;

namespace Viscomsoft.Silverlight.ImageEffect
{
    public class ImageEffects
    {
        private WriteableBitmap _bitmap;
        private int _key;
        private Random _random = new Random();

        public ImageEffects(WriteableBitmap bitmap)
        {
            _bitmap = bitmap;
        }

        // The key is kept; this stand-in checks none.
        public void SetKey(int key)
        {
            _key = key;
        }

        // The effects work in place on this bitmap, each on the result of the one before.
        // The two ints are unused (the page always passes 0, 0).
        public void SetChoose(WriteableBitmap bitmap, int choose1, int choose2)
        {
            _bitmap = bitmap;
        }

        public WriteableBitmap GetSource()
        {
            _bitmap.Invalidate();
            return _bitmap;
        }

        public void Invert()
        {
            MapChannels((channel, c) => 255 - c);
        }

        public void Brightness(int r, int g, int b)
        {
            int[] add = { r, g, b };
            MapChannels((channel, c) => c + add[channel]);
        }

        // 100 leaves the photo as it is.
        public void Lightness(int r, int g, int b)
        {
            int[] percent = { r, g, b };
            MapChannels((channel, c) => c * percent[channel] / 100.0);
        }

        public void Gamma(double gamma)
        {
            MapChannels((channel, c) => 255 * Math.Pow(c / 255.0, 1 / gamma));
        }

        // 100 leaves the photo as it is.
        public void Contrast(double value)
        {
            MapChannels((channel, c) => (c - 128) * value / 100 + 128);
        }

        // Turns each pixel's hue by r, g or b, whichever primary its hue is nearest; 0-255 is a full turn.
        public void Hue(int r, int g, int b)
        {
            int[] pixels = _bitmap.Pixels;
            int[] turn = { r, g, b };
            for (int i = 0; i < pixels.Length; i++)
            {
                int p = pixels[i];
                double red = (p >> 16) & 0xFF, green = (p >> 8) & 0xFF, blue = p & 0xFF;
                double max = Math.Max(red, Math.Max(green, blue));
                double min = Math.Min(red, Math.Min(green, blue));
                double delta = max - min;
                if (delta == 0)
                {
                    continue;
                }

                double hue;
                if (max == red)
                {
                    hue = 60 * ((green - blue) / delta);
                }
                else if (max == green)
                {
                    hue = 60 * ((blue - red) / delta + 2);
                }
                else
                {
                    hue = 60 * ((red - green) / delta + 4);
                }
                hue = (hue + 360) % 360;

                int nearest = (hue < 60 || hue >= 300) ? 0 : (hue < 180 ? 1 : 2);
                hue = ((hue + turn[nearest] * 360.0 / 256) % 360 + 360) % 360;

                // Back from hue, saturation and value (max) to red, green and blue.
                double x = delta * (1 - Math.Abs((hue / 60) % 2 - 1));
                double[] rgb;
                switch ((int)(hue / 60))
                {
                    case 0: rgb = new double[] { delta, x, 0 }; break;
                    case 1: rgb = new double[] { x, delta, 0 }; break;
                    case 2: rgb = new double[] { 0, delta, x }; break;
                    case 3: rgb = new double[] { 0, x, delta }; break;
                    case 4: rgb = new double[] { x, 0, delta }; break;
                    default: rgb = new double[] { delta, 0, x }; break;
                }
                pixels[i] = Pack(p, rgb[0] + min, rgb[1] + min, rgb[2] + min);
            }
        }

        public void Desaturate()
        {
            int[] pixels = _bitmap.Pixels;
            for (int i = 0; i < pixels.Length; i++)
            {
                double grey = Luminance(pixels[i]);
                pixels[i] = Pack(pixels[i], grey, grey, grey);
            }
        }

        // Luminance at or above the threshold gives the colour light, below it the colour dark.
        public void Monochrome(int threshold, int light, int dark)
        {
            int[] pixels = _bitmap.Pixels;
            for (int i = 0; i < pixels.Length; i++)
            {
                int colour = Luminance(pixels[i]) >= threshold ? light : dark;
                pixels[i] = (pixels[i] & unchecked((int)0xFF000000)) | (colour & 0xFFFFFF);
            }
        }

        // Box blur of the given radius, two passes: rows, then columns.
        public void Blur(int radius)
        {
            int width = _bitmap.PixelWidth;
            int height = _bitmap.PixelHeight;
            int[] pixels = _bitmap.Pixels;
            int[] rows = new int[pixels.Length];
            BoxPass(pixels, rows, height, width, 1, width, radius);
            BoxPass(rows, pixels, width, height, width, 1, radius);
        }

        public void Sharpen()
        {
            Convolve3x3(new double[] { 0, -1, 0, -1, 5, -1, 0, -1, 0 });
        }

        // Unsharp mask: c + amount/100 * (c - mean of the 3x3 neighbourhood).
        public void SharpenEdge(int amount)
        {
            double k = amount / 100.0;
            double[] kernel = new double[9];
            for (int i = 0; i < 9; i++)
            {
                kernel[i] = -k / 9;
            }
            kernel[4] = 1 + k - k / 9;
            Convolve3x3(kernel);
        }

        // Grey relief: 128 + depth * (luminance - luminance of the neighbour towards the light).
        // The light comes from the top left (direction 1, the only one the page passes).
        public void Emboss(int depth, int direction)
        {
            int width = _bitmap.PixelWidth;
            int height = _bitmap.PixelHeight;
            int[] pixels = _bitmap.Pixels;
            int[] source = (int[])pixels.Clone();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    int neighbour = Math.Max(y - 1, 0) * width + Math.Max(x - 1, 0);
                    double grey = 128 + depth * (Luminance(source[i]) - Luminance(source[neighbour]));
                    pixels[i] = Pack(source[i], grey, grey, grey);
                }
            }
        }

        // Each pixel takes the colour of a random pixel at most amount pixels away, within the image.
        public void Diffuse(int amount)
        {
            int width = _bitmap.PixelWidth;
            int height = _bitmap.PixelHeight;
            int[] pixels = _bitmap.Pixels;
            int[] source = (int[])pixels.Clone();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int sx = Math.Min(width - 1, Math.Max(0, x + _random.Next(-amount, amount + 1)));
                    int sy = Math.Min(height - 1, Math.Max(0, y + _random.Next(-amount, amount + 1)));
                    int from = source[sy * width + sx];
                    pixels[y * width + x] = Pack(source[y * width + x], (from >> 16) & 0xFF, (from >> 8) & 0xFF, from & 0xFF);
                }
            }
        }

        // Square blocks (mode 0, the only one the page passes) of size x size take their mean colour.
        public void Mosaic(int mode, int size)
        {
            if (size < 2)
            {
                return;
            }
            int width = _bitmap.PixelWidth;
            int height = _bitmap.PixelHeight;
            int[] pixels = _bitmap.Pixels;
            for (int top = 0; top < height; top += size)
            {
                for (int left = 0; left < width; left += size)
                {
                    int bottom = Math.Min(top + size, height);
                    int right = Math.Min(left + size, width);
                    double r = 0, g = 0, b = 0;
                    for (int y = top; y < bottom; y++)
                    {
                        for (int x = left; x < right; x++)
                        {
                            int p = pixels[y * width + x];
                            r += (p >> 16) & 0xFF;
                            g += (p >> 8) & 0xFF;
                            b += p & 0xFF;
                        }
                    }
                    int count = (bottom - top) * (right - left);
                    for (int y = top; y < bottom; y++)
                    {
                        for (int x = left; x < right; x++)
                        {
                            pixels[y * width + x] = Pack(pixels[y * width + x], r / count, g / count, b / count);
                        }
                    }
                }
            }
        }

        // Adds to each pixel one random offset in +-amount * 255 / 800, the same on its three
        // channels (mode 0, the only one the page passes).
        public void Noise(int mode, int amount)
        {
            int[] pixels = _bitmap.Pixels;
            double most = amount * 255.0 / 800;
            for (int i = 0; i < pixels.Length; i++)
            {
                double offset = (_random.NextDouble() * 2 - 1) * most;
                int p = pixels[i];
                pixels[i] = Pack(p, ((p >> 16) & 0xFF) + offset, ((p >> 8) & 0xFF) + offset, (p & 0xFF) + offset);
            }
        }

        // Turns pixels about the centre by angle degrees at the centre, falling off linearly to
        // none at half the shorter side; outside that circle nothing moves.
        public void Twirl(int angle)
        {
            int width = _bitmap.PixelWidth;
            int height = _bitmap.PixelHeight;
            int[] pixels = _bitmap.Pixels;
            int[] source = (int[])pixels.Clone();
            double cx = (width - 1) / 2.0;
            double cy = (height - 1) / 2.0;
            double radius = Math.Min(width, height) / 2.0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double dx = x - cx;
                    double dy = y - cy;
                    double distance = Math.Sqrt(dx * dx + dy * dy);
                    if (distance >= radius)
                    {
                        continue;
                    }
                    double turn = angle * Math.PI / 180 * (1 - distance / radius);
                    double cos = Math.Cos(turn);
                    double sin = Math.Sin(turn);
                    int sx = (int)Math.Round(cx + dx * cos - dy * sin);
                    int sy = (int)Math.Round(cy + dx * sin + dy * cos);
                    sx = Math.Min(width - 1, Math.Max(0, sx));
                    sy = Math.Min(height - 1, Math.Max(0, sy));
                    pixels[y * width + x] = source[sy * width + sx];
                }
            }
        }

        // Colour is kept within a circle about the centre of a third of the shorter side, and
        // fades over a band half as wide to grey outside it.
        public void FocalBW()
        {
            int width = _bitmap.PixelWidth;
            int height = _bitmap.PixelHeight;
            int[] pixels = _bitmap.Pixels;
            double inner = Math.Min(width, height) / 3.0;
            double band = inner / 2;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double dx = x - width / 2.0;
                    double dy = y - height / 2.0;
                    double grey = Math.Min(1, Math.Max(0, (Math.Sqrt(dx * dx + dy * dy) - inner) / band));
                    int i = y * width + x;
                    int p = pixels[i];
                    double lum = Luminance(p);
                    pixels[i] = Pack(p, ((p >> 16) & 0xFF) * (1 - grey) + lum * grey,
                        ((p >> 8) & 0xFF) * (1 - grey) + lum * grey, (p & 0xFF) * (1 - grey) + lum * grey);
                }
            }
        }

        // Runs every red, green and blue value through map(channel, value), channel 0 red,
        // 1 green, 2 blue, by way of a table of the 256 values of each channel.
        private void MapChannels(Func<int, int, double> map)
        {
            int[][] table = new int[3][];
            for (int channel = 0; channel < 3; channel++)
            {
                table[channel] = new int[256];
                for (int c = 0; c < 256; c++)
                {
                    table[channel][c] = Clamp(map(channel, c));
                }
            }
            int[] pixels = _bitmap.Pixels;
            for (int i = 0; i < pixels.Length; i++)
            {
                int p = pixels[i];
                pixels[i] = Pack(p, table[0][(p >> 16) & 0xFF], table[1][(p >> 8) & 0xFF], table[2][p & 0xFF]);
            }
        }

        // 3x3 convolution, kernel in rows, with the edge pixels repeated beyond the border.
        private void Convolve3x3(double[] kernel)
        {
            int width = _bitmap.PixelWidth;
            int height = _bitmap.PixelHeight;
            int[] pixels = _bitmap.Pixels;
            int[] source = (int[])pixels.Clone();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double r = 0, g = 0, b = 0;
                    for (int k = 0; k < 9; k++)
                    {
                        int sx = Math.Min(width - 1, Math.Max(0, x + k % 3 - 1));
                        int sy = Math.Min(height - 1, Math.Max(0, y + k / 3 - 1));
                        int p = source[sy * width + sx];
                        r += kernel[k] * ((p >> 16) & 0xFF);
                        g += kernel[k] * ((p >> 8) & 0xFF);
                        b += kernel[k] * (p & 0xFF);
                    }
                    pixels[y * width + x] = Pack(source[y * width + x], r, g, b);
                }
            }
        }

        // One box-blur pass over count lines of length pixels: step goes along a line, lineStep
        // from one line to the next. Each pixel takes the mean of those within radius on its line.
        private static void BoxPass(int[] source, int[] target, int count, int length, int step, int lineStep, int radius)
        {
            int[][] sums = { new int[length + 1], new int[length + 1], new int[length + 1] };
            for (int line = 0; line < count; line++)
            {
                for (int i = 0; i < length; i++)
                {
                    int p = source[line * lineStep + i * step];
                    sums[0][i + 1] = sums[0][i] + ((p >> 16) & 0xFF);
                    sums[1][i + 1] = sums[1][i] + ((p >> 8) & 0xFF);
                    sums[2][i + 1] = sums[2][i] + (p & 0xFF);
                }
                for (int i = 0; i < length; i++)
                {
                    int low = Math.Max(0, i - radius);
                    int high = Math.Min(length, i + radius + 1);
                    double n = high - low;
                    int at = line * lineStep + i * step;
                    target[at] = Pack(source[at], (sums[0][high] - sums[0][low]) / n,
                        (sums[1][high] - sums[1][low]) / n, (sums[2][high] - sums[2][low]) / n);
                }
            }
        }

        private static double Luminance(int p)
        {
            return 0.299 * ((p >> 16) & 0xFF) + 0.587 * ((p >> 8) & 0xFF) + 0.114 * (p & 0xFF);
        }

        private static int Clamp(double value)
        {
            return (int)Math.Max(0, Math.Min(255, Math.Round(value)));
        }

        // The pixel with the alpha byte of alphaFrom and the given channels, clamped.
        private static int Pack(int alphaFrom, double r, double g, double b)
        {
            return (alphaFrom & unchecked((int)0xFF000000)) | (Clamp(r) << 16) | (Clamp(g) << 8) | Clamp(b);
        }
    }
}
